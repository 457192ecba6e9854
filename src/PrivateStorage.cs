/*
 * Stores project JSON encrypted with AES-GCM under a key derived from a password by PBKDF2-SHA256,
 * and reads it back. A file is the header bytes, a 16-byte salt, a 12-byte nonce, the 16-byte tag
 * and then the ciphertext; IsEncrypted checks only the header. Save goes through a temp file and,
 * with history on, keeps backups through ProjectStorage.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace ValvoLor;

public static class PrivateStorage
{
    private static readonly byte[] Magic=Encoding.ASCII.GetBytes("SFLYENC1");
    /// <summary>
    /// Salt and nonce are drawn fresh on each Save, so equal JSON gives different files; Load must
    /// use the same sizes and iteration count.
    /// </summary>
    private const int SaltSize=16,NonceSize=12,TagSize=16,Iterations=180000;
    public static bool IsEncrypted(string path){
        if(!File.Exists(path))return false;
        var info=new FileInfo(path);
        // Missing or too-short files count as not encrypted rather than throwing.
        if(info.Length<Magic.Length)return false;
        Span<byte> header=stackalloc byte[Magic.Length];
        using var stream=File.OpenRead(path);
        return stream.Read(header)==header.Length&&header.SequenceEqual(Magic);
    }
    public static void Save(string path,string json,string password,bool keepHistory=true){
        if(string.IsNullOrEmpty(password))throw new InvalidDataException("Пароль защищённого проекта не задан.");
        var plain=Encoding.UTF8.GetBytes(json);
        var salt=RandomNumberGenerator.GetBytes(SaltSize);
        var nonce=RandomNumberGenerator.GetBytes(NonceSize);
        var key=Rfc2898DeriveBytes.Pbkdf2(password,salt,Iterations,HashAlgorithmName.SHA256,32);
        var cipher=new byte[plain.Length];
        var tag=new byte[TagSize];
        try{
            using var aes=new AesGcm(key,TagSize);
            aes.Encrypt(nonce,plain,cipher,tag);
            // For 100 bytes of JSON the file is 8 + 16 + 12 + 16 + 100 = 152 bytes.
            var file=new byte[Magic.Length+SaltSize+NonceSize+TagSize+cipher.Length];
            int position=0;
            Buffer.BlockCopy(Magic,0,file,position,Magic.Length);position+=Magic.Length;
            Buffer.BlockCopy(salt,0,file,position,salt.Length);position+=salt.Length;
            Buffer.BlockCopy(nonce,0,file,position,nonce.Length);position+=nonce.Length;
            Buffer.BlockCopy(tag,0,file,position,tag.Length);position+=tag.Length;
            Buffer.BlockCopy(cipher,0,file,position,cipher.Length);
            AtomicWriteBytes(path,file,keepHistory);
        }finally{
            // Key and plaintext bytes are zeroed even when encryption or the write throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }
    public static string Load(string path,string password){
        const long MaxEncryptedBytes=80L*1024*1024+1024;
        // The cap of 80 MiB plus 1 KiB is checked before the whole file is read into memory.
        if(new FileInfo(path).Length>MaxEncryptedBytes)throw new InvalidDataException("Зашифрованный проект превышает допустимый размер.");
        var file=File.ReadAllBytes(path);
        // At least 52 bytes of header, salt, nonce and tag are required; the ciphertext may be
        // empty.
        if(file.Length<Magic.Length+SaltSize+NonceSize+TagSize||!file.AsSpan(0,Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Файл не является зашифрованным проектом ValvoLor.");
        int position=Magic.Length;
        var salt=file.AsSpan(position,SaltSize).ToArray();position+=SaltSize;
        var nonce=file.AsSpan(position,NonceSize).ToArray();position+=NonceSize;
        var tag=file.AsSpan(position,TagSize).ToArray();position+=TagSize;
        var cipher=file.AsSpan(position).ToArray();
        var key=Rfc2898DeriveBytes.Pbkdf2(password,salt,Iterations,HashAlgorithmName.SHA256,32);
        var plain=new byte[cipher.Length];
        try{
            using var aes=new AesGcm(key,TagSize);
            // A wrong password and altered bytes both fail tag verification, and both are reported
            // with one message.
            aes.Decrypt(nonce,cipher,tag,plain);
            return Encoding.UTF8.GetString(plain);
        }catch(CryptographicException){
            throw new InvalidDataException("Неверный пароль или файл повреждён.");
        }finally{
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }
    // Writes never expose a partial project; with history on, the previous
    // file is kept as a timestamped copy in the backup directory.
    private static void AtomicWriteBytes(string path,byte[] bytes,bool keepHistory){
        var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The temp file sits beside the target so the final move stays within one folder;
        // CreateNew refuses to overwrite an existing file.
        var temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
            if(keepHistory&&File.Exists(full)){
                var backupDir=ProjectStorage.BackupDirectory(full);Directory.CreateDirectory(backupDir);
                var stamp=DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff")+"_"+Guid.NewGuid().ToString("N")[..6];
                // UTC time to 100 ns plus six random hex digits keeps backup names distinct; the
                // copy runs before the move replaces the original.
                File.Copy(full,Path.Combine(backupDir,stamp+Path.GetExtension(full)),false);
            }
            File.Move(temp,full,true);
            // Backups after the first 20 that ProjectStorage.Backups returns are deleted, skipping
            // any that can't be removed.
            if(keepHistory)foreach(var old in ProjectStorage.Backups(full).Skip(20))
                try{File.Delete(old);}catch(IOException){}catch(UnauthorizedAccessException){}
        }finally{try{if(File.Exists(temp))File.Delete(temp);}catch{}}
    }
}
