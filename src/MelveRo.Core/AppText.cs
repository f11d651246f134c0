namespace MelveRo.Core;

/// <summary>نصوص تختلف حسب المنصّة التي بُني لها البرنامج.</summary>
public static class AppText
{
    /// <summary>اسم المنصّة بالعربي (سلة / زد).</summary>
    public static string Platform => ServiceHost.Profile.PlatformName;

    public static string PlatformNameEn => ServiceHost.Profile.PlatformNameEn;
}
