/*
 * Collects compile-time constants for the client: service and notice endpoints, a notice key, a
 * resource name, the user-agent string, a data directory name, window and display strings, two
 * feature flags and a set of hex colours.
 */
namespace SelreRex;

internal static class Brand
{
    /// <summary>
    /// Being const, these values are copied into each caller at compile time, so changing one means
    /// rebuilding the code that uses it.
    /// </summary>
    public const string Api="https://service.example";
    public const string NoticeUrl="https://notices.example/.well-known/service-notices.json";
    public const string NoticeKey="alretor";
    public const string CoreResource="alretor.core";
    public const string UserAgent="SelreRex/1.3.2";
    public const string DirName=".alretor";
    public const string WindowTitle="AlreTor Connect";
    public const string DisplayName="晨光加速";
    public const string ShortName="回到祖国";
    public const string EnName="ALRETOR PASSAGE";
    public const string Seal="晨";
    public const bool ShowNodes=true;
    public const bool DarkTheme=false;
    public const string Accent="#20385a";
    public const string AccentHover="#142945";
    public const string Mark="#b7342b";
    public const string Bg="#f4f1e8";
    public const string HeaderBg="#101929";
    public const string Card="#fbfaf5";
    public const string Ink="#101929";
    public const string Muted="#665f54";
    public const string Line="#c9c0ad";
    public const string Ok="#247047";
}
