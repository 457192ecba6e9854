/*
 * Compile-time release constants; Full joins Version and Codename with a single space.
 */
namespace ValvoLor;

public static class Release
{
    public const string Version = "2.4.1";
    public const string Codename = "Brownie";
    public const string Full = Version + " " + Codename;
}
