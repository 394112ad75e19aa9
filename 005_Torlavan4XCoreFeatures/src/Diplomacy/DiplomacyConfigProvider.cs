/*
 * Lazily builds one DiplomacyConfig that every provider instance shares, since the fields are
 * static. Double-checked locking makes concurrent first calls create it only once.
 */
namespace Torlavan4X.Core.Features.Diplomacy;

public class DiplomacyConfigProvider
{
    private static readonly object _lock = new object();
    private static DiplomacyConfig? _instance;

    public DiplomacyConfig GetConfig()
    {
        if (_instance == null)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = LoadConfig();
                }
            }
        }
        return _instance;
    }

    private DiplomacyConfig LoadConfig()
    {
        return new DiplomacyConfig();
    }
}
