
/*
 * Lists three difficulty levels; Easy is 0, the default value.
 */
namespace Torlavan4X.Core.Configuration;

public enum CoreDifficulty
{
    Easy,
    Normal,
    Hard
}
