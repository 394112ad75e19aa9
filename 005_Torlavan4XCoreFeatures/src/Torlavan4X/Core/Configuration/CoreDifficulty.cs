using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Configuration;

public enum CoreDifficulty
{
    Easy,
    Normal,
    Hard
}
