/*
 * Picks the text for the game's language: every visible string is written in Chinese and
 * English side by side, and T returns the one the game currently runs in.
 */
namespace EveNavD.Core
{
    public static class L10n
    {
        public static string T(string zh, string en) => Localization.isZHCN ? zh : en;
    }
}
