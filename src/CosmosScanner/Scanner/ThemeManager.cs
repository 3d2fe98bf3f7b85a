using System.Windows;
using System.Windows.Media.Effects;

namespace CosmosScanner
{
    public enum AppThemeKind
    {
        Crimson,
        Black,
        Blue,
        Green
    }
}
