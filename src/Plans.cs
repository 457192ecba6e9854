/*
 * Fixed free-plan limits (three active projects, ten exports a month), preformatted tenge price
 * strings, and upgrade and support contact constants.
 */
namespace ValvoLor;

/// <summary>Бесплатный план и цены (₸).</summary>
public static class Plans
{
    public const int FreeActiveProjects = 3;
    public const int FreeExportsPerMonth = 10;
    public const string ProUrl = "https://valvolor.example/#pro";
    public const string PriceMonth = "1 990 ₸", PriceYear = "14 900 ₸", PriceForever = "39 900 ₸", PriceStudentYear = "7 450 ₸";
    public const string SupportEmail = "support@valvolor.example";
}
