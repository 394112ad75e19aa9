/*
 * Lists the kinds of names a naming theme supplies, serialized in JSON by name.
 */
using System.Text.Json.Serialization;

namespace Torlavan4X.Core.Features.Naming;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NamingThemeCategory { ShipClass, ShipName, LeaderFirstName, LeaderLastName, Rank, ColonyName, RaceName, StarName }
