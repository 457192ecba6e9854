/*
 * Decides whether the running assembly was altered by combining an Authenticode signature check
 * with a per-version SHA-256 hash stored in the current user's registry on first use. Check wraps
 * Run, turns any unexpected failure into Unknown and stores the result in State. Run first gets a
 * verdict from SignatureState, and a Modified verdict ends the check at once. Otherwise the file
 * hash is compared with the stored one, or stored when the version changed. The signature verdict
 * then chooses between Ok and Unsigned.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace ValvoLor
{
    /// <summary>
    /// Проверка целостности бинарника: подпись Authenticode и TOFU-хэш сборки,
    /// сохраняемый в реестре при первом запуске каждой версии.
    /// </summary>
    public static class Integrity
    {
        private const string RegistryKey = @"Software\SelvaRel\ValvoLor\Integrity";

        /// <summary>
        /// Holds the result of the last Check and stays Unknown until Check has run.
        /// </summary>
        public static IntegrityState State { get; private set; } = IntegrityState.Unknown;

        /// <summary>Есть подпись продукта ValvoLor (не null).</summary>
        public static bool SignaturePresent { get; private set; }

        public static IntegrityState Check()
        {
            // Any exception that escapes Run is logged and reported as Unknown, so callers always
            // get a value.
            try { State = Run(); }
            catch (Exception ex) { Diagnostics.Log(ex); State = IntegrityState.Unknown; }
            return State;
        }

        private static IntegrityState Run()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            // An empty Location or a missing file leaves nothing to verify or hash, so the result
            // is Unknown.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return IntegrityState.Unknown;

            // Версия сборки (меняется каждым релизом)
            string ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";

            // факт подписи
            var sig = SignatureState(path);
            // Only Ok and Modified set this flag, so BadChain, Unsigned and Unknown all leave it
            // false.
            SignaturePresent = sig == IntegrityState.Ok || sig == IntegrityState.Modified;
            // Returning before the registry step means a file whose digest fails is never written
            // as the stored hash.
            if (sig == IntegrityState.Modified) return IntegrityState.Modified;

            // Convert.ToHexString yields uppercase hex, which matches the format of the stored
            // value compared below.
            string hash = HashFile(path);
            if (!OperatingSystem.IsWindows())
            {
                // Реестра нет: решаем только по подписи.
                return sig == IntegrityState.Ok ? IntegrityState.Ok : IntegrityState.Unsigned;
            }

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                var prev = key.GetValue("Version") as string;
                var known = key.GetValue("Hash") as string;
                if (prev != ver || string.IsNullOrEmpty(known))
                {
                    // Первый запуск новой версии (или первый запуск в принципе):
                    // записываем TOFU-якорь и работаем по сигнатуре.
                    key.SetValue("Version", ver);
                    key.SetValue("Hash", hash);
                    return IntegrityState.FirstRun;
                }
                // Both values are hex strings, so their ASCII bytes compare exactly, and
                // FixedTimeEquals returns false when the lengths differ.
                if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes(known!)))
                    return IntegrityState.Modified;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // Only these three exception types map to Unknown here; any other exception
                // reaches Check, which logs it.
                return IntegrityState.Unknown; // реестр недоступен
            }

            // The hash matched, so the signature decides the result, and BadChain is reported as
            // Unsigned.
            return sig == IntegrityState.Ok ? IntegrityState.Ok : IntegrityState.Unsigned;
        }

        // WinVerifyTrust: подпись файла сверяется с его содержимым.
        private const int TrustBadDigest = unchecked((int)0x80096010);
        private static Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustFile { public int Size; public nint Path; public nint Handle; public nint Subject; }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            public int Size; public nint Policy; public nint Sip; public int UiChoice; public int Revocation;
            public int UnionChoice; public nint File; public int StateAction; public nint State; public nint Url;
            public int ProvFlags; public int UiContext; public nint Signature;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
        private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

        /// <summary>
        /// The return value is 0 when the file verifies; any other code is passed back unchanged.
        /// The TrustFile is copied to unmanaged memory because TrustData refers to it by pointer,
        /// and both allocations are freed in finally.
        /// </summary>
        private static int VerifyFile(string path)
        {
            var file = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = Marshal.StringToHGlobalUni(path) };
            var filePtr = Marshal.AllocHGlobal(file.Size);
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                // Без окон (2), файл (1), без проверки отзыва (0x10).
                var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = filePtr, ProvFlags = 0x10 };
                return WinVerifyTrust(0, ref VerifyV2, ref data);
            }
            finally { Marshal.FreeHGlobal(filePtr); Marshal.FreeHGlobal(file.Path); }
        }

        /// <summary>
        /// Authenticode PE: подпись сверяется с файлом, затем цепочка до корня (без проверки отзыва).
        /// </summary>
        private static IntegrityState SignatureState(string path)
        {
            try
            {
                // CreateFromSignedFile throws CryptographicException when the file carries no
                // signature, and that case is caught below as Unsigned.
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // On Windows, a digest mismatch is reported as Modified and any other nonzero code
                // as BadChain. On other systems only the chain build decides.
                if (OperatingSystem.IsWindows() && VerifyFile(path) is var trust and not 0)
                    return trust == TrustBadDigest ? IntegrityState.Modified : IntegrityState.BadChain;
                using var chain = new X509Chain
                {
                    // Без сети проверка отзыва (CRL) всё равно не пройдёт; проверяем только цепочку до корня.
                    ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck }
                };
                // A chain that cannot be built up to a root gives BadChain.
                return chain.Build(cert) ? IntegrityState.Ok : IntegrityState.BadChain;
            }
            catch (CryptographicException) { return IntegrityState.Unsigned; } // подписи нет / PE битый
            catch (Exception ex) { Diagnostics.Log(ex); return IntegrityState.Unknown; }
        }

        private static string HashFile(string path)
        {
            // The whole file is streamed into the hash rather than read into memory first.
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(fs));
        }
    }
}
