/*
 * Loads one game from an Aurora 4X SQLite save into the importer's IR model, opening the file
 * read-only. Read opens a connection, chooses a game (the caller's id, or the game with the most
 * populations), then runs one query per table and fills AuroraGameModel in initializer order on
 * that single connection. Small null-tolerant helpers convert column values, and optional tables
 * are read inside try blocks so their absence leaves fields empty. ListGames is a separate static
 * entry point that opens its own connection to list the games for a picker.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Torlavan.AuroraImporter.IR;

namespace Torlavan.AuroraImporter;

/// <summary>
/// Reads an Aurora 4X <c>.db</c> (SQLite) file into the v1 IR. Read-only: the
/// source is opened with <see cref="SqliteOpenMode.ReadOnly"/>; Aurora holds an
/// exclusive lock while running, so an open failure is returned as a failure result.
/// </summary>
public sealed class AuroraDbReader : IAuroraDbReader
{
    /// <summary>
    /// Seconds in a 365.25-day year (365.25 × 86400), used to turn GameTime seconds into fractional
    /// years in ReadMeta.
    /// </summary>
    private const double SecondsPerYear = 3.15576e7;

    /// <summary>
    /// Maps SpecialNPRID values to display names; a nonzero id missing from this map still marks
    /// the race special but leaves SpecialNprType null.
    /// </summary>
    static readonly IReadOnlyDictionary<int, string> SpecialNpr = new Dictionary<int, string>
    {
        [1] = "Precursors", [2] = "Star Swarm", [3] = "Invaders",
        [5] = "Eldar (NPR)", [6] = "Ancients",
    };

    public Result<AuroraGameModel> Read(string dbPath, int? gameId = null)
    {
        // A missing file is reported before any SQLite call, so the caller gets a clear message
        // instead of a driver error.
        if (!File.Exists(dbPath))
            return Result<AuroraGameModel>.Failure($"Aurora DB not found: {dbPath}");
        var csb = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly };
        SqliteConnection? conn = null;
        try
        {
            // Creation and Open share one try so that a connection built but not opened is
            // disposed in the catch before the failure result is returned.
            conn = new SqliteConnection(csb.ConnectionString);
            conn.Open();
        }
        catch (SqliteException ex)
        {
            conn?.Dispose();
            return Result<AuroraGameModel>.Failure(
                $"Cannot open Aurora DB (held by an exclusive lock?): {ex.Message}");
        }

        try
        {
            // The discard using disposes the connection when this try block exits, on success or
            // on a caught or uncaught exception.
            using var _ = conn;
            // When no id is given, AutodetectGame throws a SqliteException on an empty FCT_Game,
            // which the catch below turns into a failure result.
            var gid = gameId ?? AutodetectGame(conn);
            // Government names are loaded once and passed into ReadRaces to resolve each race's
            // GovTypeID to a name.
            var govNames = LoadGovNames(conn);

            // Initializers run top to bottom, so one failing query aborts the whole read and no
            // partial model is returned.
            var model = new AuroraGameModel
            {
                Meta = ReadMeta(conn, gid, dbPath),
                Systems = ReadSystems(conn, gid),
                Bodies = ReadBodies(conn, gid),
                JumpPoints = ReadJumpPoints(conn, gid),
                Races = ReadRaces(conn, gid, govNames),
                Populations = ReadPopulations(conn, gid),
                RaceTechs = ReadRaceTechs(conn, gid),
                MineralDeposits = ReadMineralDeposits(conn, gid),
                Staleness = DetectStaleness(conn, gid, dbPath),
            };
            return Result<AuroraGameModel>.Success(model);
        }
        catch (SqliteException ex)
        {
            // Only SqliteException becomes a failure result; any other exception type thrown while
            // reading leaves Read unhandled.
            return Result<AuroraGameModel>.Failure($"Aurora DB read error: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists every game in the DB with metadata, most-populated first — the picker
    /// data for multi-game DBs.
    /// </summary>
    public static IReadOnlyList<AuroraGameSummary> ListGames(string dbPath)
    {
        // A missing file and a SqliteException both yield an empty list, so callers cannot tell
        // "no games" from "unreadable".
        if (!File.Exists(dbPath)) return Array.Empty<AuroraGameSummary>();
        var csb = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly };
        try
        {
            using var conn = new SqliteConnection(csb.ConnectionString);
            conn.Open();
            // Each game carries a correlated count of its FCT_Population rows; games sort by that
            // count descending, with ties broken by ascending GameID.
            using var cmd = new SqliteCommand(
                "SELECT g.GameID, g.GameName, g.GameTime, g.StartYear,\n"
                + "       (SELECT COUNT(*) FROM FCT_Population p WHERE p.GameID = g.GameID) AS Pops\n"
                + "FROM FCT_Game g\nORDER BY Pops DESC, g.GameID", conn);
            using var r = cmd.ExecuteReader();
            var list = new List<AuroraGameSummary>();
            // A null GameName becomes "(unnamed)", and null GameTime or StartYear become 0, so
            // every row produces a summary.
            while (r.Read())
                list.Add(new AuroraGameSummary(
                    r.GetInt32(r.GetOrdinal("GameID")), NString(r, "GameName") ?? "(unnamed)",
                    NDouble(r, "GameTime") ?? 0, NInt(r, "StartYear") ?? 0,
                    r.GetInt32(r.GetOrdinal("Pops"))));
            return list;
        }
        catch (SqliteException) { return Array.Empty<AuroraGameSummary>(); }
    }

    /// <summary>
    /// Picks the single game with the most FCT_Population rows; unlike ListGames the ORDER BY has
    /// no tiebreaker, so the query alone decides among equally populated games.
    /// </summary>
    private static int AutodetectGame(SqliteConnection conn)
    {
        // Autodetect the most-populated game so an unattended import lands on the live one.
        using var cmd = new SqliteCommand(
            "SELECT g.GameID\nFROM FCT_Game g\nORDER BY (SELECT COUNT(*) FROM FCT_Population p "
            + "WHERE p.GameID = g.GameID) DESC\nLIMIT 1", conn);
        var gidObj = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row exists; DBNull is checked as well, and both become
        // a SqliteException so Read's catch handles them.
        if (gidObj is null || gidObj is DBNull)
            throw new SqliteException("No games found in FCT_Game.", 0);
        return Convert.ToInt32(gidObj);
    }

    /// <summary>
    /// GovType is read without a GameID filter, and a repeated GovTypeID keeps the last name read.
    /// </summary>
    private static IReadOnlyDictionary<int, string> LoadGovNames(SqliteConnection conn)
    {
        var dict = new Dictionary<int, string>();
        using var cmd = new SqliteCommand("SELECT GovTypeID, GovName FROM GovType", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetInt32(r.GetOrdinal("GovTypeID"))] = r.GetString(r.GetOrdinal("GovName"));
        return dict;
    }

    private static AuroraGameMeta ReadMeta(SqliteConnection conn, int gid, string dbPath)
    {
        using var cmd = new SqliteCommand(
            "SELECT GameID, GameName, GameTime, StartYear, DifficultyModifier,\n"
            + "       ResearchSpeed, NumberOfSystems, DefaultRaceID\n"
            + "FROM FCT_Game WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        // The game must exist; throwing SqliteException here lets Read report it as a failure
        // result.
        if (!r.Read()) throw new SqliteException($"GameID {gid} not found in FCT_Game.", 0);
        var startYear = NInt(r, "StartYear") ?? 0;
        var gameTime = NDouble(r, "GameTime");
        // GameTimeSeconds truncates the double toward zero and is 0 when GameTime is null.
        // GameYear is null in that case; otherwise, for example, GameTime 15778800 gives StartYear
        // + 0.5.
        return new AuroraGameMeta
        {
            GameId = gid,
            GameName = NString(r, "GameName"),
            GameTimeSeconds = (long?)gameTime ?? 0,
            StartYear = startYear,
            GameYear = gameTime.HasValue ? (double?)startYear + gameTime.Value / SecondsPerYear : null,
            DifficultyModifier = NDouble(r, "DifficultyModifier"),
            ResearchSpeed = NInt(r, "ResearchSpeed"),
            NumberOfSystems = NInt(r, "NumberOfSystems"),
            DefaultRaceId = NInt(r, "DefaultRaceID"),
            SourceDbSha256 = Sha256File(dbPath),
        };
    }

    /// <summary>
    /// Reads the game's systems, then enriches them in place with primary-star data and galactic
    /// coordinates; both merges are optional and leave fields unset on failure.
    /// </summary>
    private static List<AuroraSystem> ReadSystems(SqliteConnection conn, int gid)
    {
        using var cmd = new SqliteCommand(
            "SELECT SystemID, GameID, SystemNumber, Stars, AbundanceModifier, SolSystem, SystemTypeID\n"
            + "FROM FCT_System WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var systems = new List<AuroraSystem>();
        while (r.Read())
        {
            systems.Add(new AuroraSystem
            {
                SystemId = r.GetInt32(r.GetOrdinal("SystemID")),
                GameId = gid,
                SystemNumber = NInt(r, "SystemNumber"),
                Stars = NInt(r, "Stars"),
                AbundanceModifier = NDouble(r, "AbundanceModifier"),
                SolSystem = NBoolN(r, "SolSystem"),
                SystemTypeId = NInt(r, "SystemTypeID"),
            });
        }
        // Both merges mutate the AuroraSystem objects already in the list, so they must run after
        // the loop and before the list is returned.
        MergePrimaryStars(conn, gid, systems);
        MergeGalacticPositions(conn, systems);
        return systems;
    }

    /// <summary>
    /// Galactic 2D coordinates live in <c>DIM_KnownSystems</c>, keyed by the
    /// system's global <c>SystemNumber</c> (joins <c>FCT_System.SystemNumber</c>).
    /// If the DIM table is missing, galactic stays null.
    /// </summary>
    private static void MergeGalacticPositions(SqliteConnection conn, List<AuroraSystem> systems)
    {
        try
        {
            // Coordinates are read from rows with GameID = 0, not the selected game, and are
            // matched by KnownSystemID against each system's SystemNumber.
            using var cmd = new SqliteCommand(
                "SELECT KnownSystemID, X, Y FROM DIM_KnownSystems WHERE GameID = 0", conn);
            using var r = cmd.ExecuteReader();
            var byNumber = new Dictionary<int, (double X, double Y)>();
            // A null X or Y is stored as 0 rather than null, so a matched system always gets both
            // coordinates.
            while (r.Read())
                byNumber[r.GetInt32(r.GetOrdinal("KnownSystemID"))] =
                    (NDouble(r, "X") ?? 0, NDouble(r, "Y") ?? 0);
            // Systems with a null SystemNumber or no matching known-system row keep null galactic
            // coordinates.
            foreach (var s in systems)
                if (s.SystemNumber is not null && byNumber.TryGetValue(s.SystemNumber.Value, out var c))
                {
                    s.GalacticX = c.X;
                    s.GalacticY = c.Y;
                }
        }
        catch { /* DIM_KnownSystems absent in this Aurora version: skip gracefully */ }
    }

    /// <summary>
    /// Copies star fields from FCT_Star rows with Component = 1 onto the matching system; stars
    /// whose SystemID is not in the list are skipped.
    /// </summary>
    private static void MergePrimaryStars(SqliteConnection conn, int gid, List<AuroraSystem> systems)
    {
        try
        {
            using var cmd = new SqliteCommand(
                "SELECT StarID, SystemID, StarTypeID, Name, Luminosity\n"
                + "FROM FCT_Star WHERE GameID = @gid AND Component = 1", conn);
            cmd.Parameters.AddWithValue("@gid", gid);
            using var r = cmd.ExecuteReader();
            // ToDictionary throws on a repeated SystemId; that exception is also swallowed below,
            // so no star data is merged in that case.
            var byId = systems.ToDictionary(s => s.SystemId);
            // If several Component = 1 rows share a SystemID, the last row read overwrites the
            // earlier star fields.
            while (r.Read())
            {
                var sid = r.GetInt32(r.GetOrdinal("SystemID"));
                if (!byId.TryGetValue(sid, out var s)) continue;
                s.StarId = r.GetInt32(r.GetOrdinal("StarID"));
                s.StarTypeId = NInt(r, "StarTypeID");
                s.Luminosity = NDouble(r, "Luminosity");
                s.StarName = NString(r, "Name");
            }
        }
        catch { /* FCT_Star absent */ }
    }

    /// <summary>
    /// Copies every FCT_SystemBody row of the game one-to-one; the Year column is stored as
    /// OrbitalPeriodHours, and every other nullable column stays null when empty.
    /// </summary>
    private static List<AuroraSystemBody> ReadBodies(SqliteConnection conn, int gid)
    {
        using var cmd = new SqliteCommand(
            "SELECT SystemBodyID, SystemID, GameID, Name, PlanetNumber, OrbitNumber,\n"
            + "       BodyClass, BodyTypeID, Mass, Radius, OrbitalDistance, Eccentricity,\n"
            + "       Bearing, EccentricityDirection, Year,\n"
            + "       ParentBodyID, ParentBodyType, Xcor, Ycor\n"
            + "FROM FCT_SystemBody WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var bodies = new List<AuroraSystemBody>();
        while (r.Read())
        {
            bodies.Add(new AuroraSystemBody
            {
                SystemBodyId = r.GetInt32(r.GetOrdinal("SystemBodyID")),
                SystemId = r.GetInt32(r.GetOrdinal("SystemID")),
                GameId = gid,
                Name = NString(r, "Name"),
                PlanetNumber = NInt(r, "PlanetNumber"),
                OrbitNumber = NInt(r, "OrbitNumber"),
                BodyClass = NInt(r, "BodyClass"),
                BodyTypeId = NInt(r, "BodyTypeID"),
                Mass = NDouble(r, "Mass"),
                Radius = NDouble(r, "Radius"),
                OrbitalDistance = NDouble(r, "OrbitalDistance"),
                Eccentricity = NDouble(r, "Eccentricity"),
                Bearing = NDouble(r, "Bearing"),
                EccentricityDirection = NDouble(r, "EccentricityDirection"),
                OrbitalPeriodHours = NDouble(r, "Year"),
                ParentBodyId = NInt(r, "ParentBodyID"),
                ParentBodyType = NInt(r, "ParentBodyType"),
                Xcor = NDouble(r, "Xcor"),
                Ycor = NDouble(r, "Ycor"),
            });
        }
        return bodies;
    }

    /// <summary>
    /// One row per jump point; WPLink is read as a required integer and carried over as WpLink
    /// without resolving the linked jump point.
    /// </summary>
    private static List<AuroraJumpPoint> ReadJumpPoints(SqliteConnection conn, int gid)
    {
        using var cmd = new SqliteCommand(
            "SELECT WarpPointID, GameID, SystemID, WPLink, JumpGateStrength, JumpGateRaceID\n"
            + "FROM FCT_JumpPoint WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var jps = new List<AuroraJumpPoint>();
        while (r.Read())
        {
            jps.Add(new AuroraJumpPoint
            {
                JumpPointId = r.GetInt32(r.GetOrdinal("WarpPointID")),
                GameId = gid,
                SystemId = r.GetInt32(r.GetOrdinal("SystemID")),
                WpLink = r.GetInt32(r.GetOrdinal("WPLink")),
                JumpGateStrength = NInt(r, "JumpGateStrength"),
                JumpGateRaceId = NInt(r, "JumpGateRaceID"),
            });
        }
        return jps;
    }

    /// <summary>
    /// Races come back in ascending RaceID order, and each is combined with the gov-name map loaded
    /// in Read.
    /// </summary>
    private static List<AuroraRace> ReadRaces(SqliteConnection conn, int gid,
        IReadOnlyDictionary<int, string> govNames)
    {
        using var cmd = new SqliteCommand(
            "SELECT RaceID, GameID, NPR, SpecialNPRID, RaceName, WealthPoints, StartingWealth,\n"
            + "       AnnualWealth, StartTechPoints, GovTypeID, ConstructionProduction, MineProduction,\n"
            + "       Research, ShipBuilding, FuelProduction, OrdnanceProduction, FighterProduction,\n"
            + "       MSPProduction, WealthCreationRate, EconomicProdModifier, TerraformingRate,\n"
            + "       ColonizationSkill\n"
            + "FROM FCT_Race WHERE GameID = @gid ORDER BY RaceID", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var races = new List<AuroraRace>();
        while (r.Read())
        {
            // A null SpecialNPRID is treated as 0, which makes IsSpecialNpr false and
            // SpecialNprType null.
            var sprid = NInt(r, "SpecialNPRID") ?? 0;
            var govId = NInt(r, "GovTypeID");
            races.Add(new AuroraRace
            {
                RaceId = r.GetInt32(r.GetOrdinal("RaceID")),
                GameId = gid,
                RaceName = NString(r, "RaceName"),
                IsNpr = NBool(r, "NPR"),
                SpecialNprId = sprid,
                IsSpecialNpr = sprid != 0,
                SpecialNprType = sprid != 0 && SpecialNpr.TryGetValue(sprid, out var s) ? s : null,
                WealthPoints = NDouble(r, "WealthPoints"),
                StartingWealth = NDouble(r, "StartingWealth"),
                AnnualWealth = NDouble(r, "AnnualWealth"),
                StartTechPoints = NDouble(r, "StartTechPoints"),
                GovTypeId = govId,
                GovTypeName = govId is not null && govNames.TryGetValue(govId.Value, out var gn) ? gn : null,
                ConstructionProduction = NDouble(r, "ConstructionProduction"),
                MineProduction = NDouble(r, "MineProduction"),
                Research = NDouble(r, "Research"),
                ShipBuilding = NDouble(r, "ShipBuilding"),
                FuelProduction = NDouble(r, "FuelProduction"),
                OrdnanceProduction = NDouble(r, "OrdnanceProduction"),
                FighterProduction = NDouble(r, "FighterProduction"),
                MspProduction = NDouble(r, "MSPProduction"),
                WealthCreationRate = NDouble(r, "WealthCreationRate"),
                EconomicProdModifier = NDouble(r, "EconomicProdModifier"),
                TerraformingRate = NDouble(r, "TerraformingRate"),
                ColonizationSkill = NDouble(r, "ColonizationSkill"),
            });
        }
        return races;
    }

    /// <summary>
    /// SystemID and SystemBodyID may be null; a null Capital reads as false through NBool.
    /// </summary>
    private static List<AuroraPopulation> ReadPopulations(SqliteConnection conn, int gid)
    {
        using var cmd = new SqliteCommand(
            "SELECT PopulationID, GameID, RaceID, SystemID, SystemBodyID, PopName, Population, Capital\n"
            + "FROM FCT_Population WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var pops = new List<AuroraPopulation>();
        while (r.Read())
        {
            pops.Add(new AuroraPopulation
            {
                PopulationId = r.GetInt32(r.GetOrdinal("PopulationID")),
                GameId = gid,
                RaceId = r.GetInt32(r.GetOrdinal("RaceID")),
                SystemId = NInt(r, "SystemID"),
                SystemBodyId = NInt(r, "SystemBodyID"),
                PopName = NString(r, "PopName"),
                Population = NDouble(r, "Population"),
                Capital = NBool(r, "Capital"),
            });
        }
        return pops;
    }

    private static List<AuroraRaceTechState> ReadRaceTechs(SqliteConnection conn, int gid)
    {
        // The LEFT JOIN keeps race-tech rows whose TechID has no FCT_TechSystem entry, giving them
        // a null TechName.
        using var cmd = new SqliteCommand(
            "SELECT rt.RaceID, rt.TechID, rt.Obsolete, ts.Name AS TechName\n"
            + "FROM FCT_RaceTech rt\n"
            + "LEFT JOIN FCT_TechSystem ts ON ts.TechSystemID = rt.TechID\n"
            + "WHERE rt.GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var rts = new List<AuroraRaceTechState>();
        while (r.Read())
        {
            rts.Add(new AuroraRaceTechState
            {
                RaceId = r.GetInt32(r.GetOrdinal("RaceID")),
                TechId = r.GetInt32(r.GetOrdinal("TechID")),
                Obsolete = NBool(r, "Obsolete"),
                TechName = NString(r, "TechName"),
            });
        }
        return rts;
    }

    /// <summary>
    /// One row per deposit; the mineral name comes from AuroraMinerals.Name for the material id.
    /// </summary>
    private static List<AuroraMineralDeposit> ReadMineralDeposits(SqliteConnection conn, int gid)
    {
        using var cmd = new SqliteCommand(
            "SELECT SystemBodyID, SystemID, MaterialID, Amount, Accessibility,\n"
            + "       HalfOriginalAmount, OriginalAcc\n"
            + "FROM FCT_MineralDeposit WHERE GameID = @gid", conn);
        cmd.Parameters.AddWithValue("@gid", gid);
        using var r = cmd.ExecuteReader();
        var deps = new List<AuroraMineralDeposit>();
        while (r.Read())
        {
            var mid = r.GetInt32(r.GetOrdinal("MaterialID"));
            deps.Add(new AuroraMineralDeposit
            {
                SystemBodyId = r.GetInt32(r.GetOrdinal("SystemBodyID")),
                SystemId = r.GetInt32(r.GetOrdinal("SystemID")),
                MineralId = mid,
                MineralName = AuroraMinerals.Name(mid),
                Amount = NDouble(r, "Amount"),
                OriginalAmount = NDouble(r, "HalfOriginalAmount") is { } h ? h * 2.0 : null,
                Accessibility = NDouble(r, "Accessibility"),
                OriginalAccessibility = NDouble(r, "OriginalAcc"),
            });
        }
        return deps;
    }

    /// <summary>
    /// Detects runtime-tables-only-on-save staleness. FCT_ShipClass /
    /// FCT_RaceTech are flushed only on Ctrl+S; the unsaved state is the
    /// mid-game common case. A race with ships but no ship-classes is the tell.
    /// </summary>
    private static AuroraStaleness DetectStaleness(SqliteConnection conn, int gid, string dbPath)
    {
        // Collects every race of the game that has ships but no ship classes; such a race marks
        // the whole read as stale.
        var affected = new List<AuroraStaleRace>();
        try
        {
            // Per-race correlated counts of FCT_Ship and FCT_ShipClass rows, both limited to the
            // race's own game.
            using var cmd = new SqliteCommand(
                "SELECT r.RaceID, r.RaceName,\n"
                + "       (SELECT COUNT(*) FROM FCT_Ship s\n"
                + "          WHERE s.GameID = r.GameID AND s.RaceID = r.RaceID) AS ships,\n"
                + "       (SELECT COUNT(*) FROM FCT_ShipClass sc\n"
                + "          WHERE sc.GameID = r.GameID AND sc.RaceID = r.RaceID) AS classes\n"
                + "FROM FCT_Race r WHERE r.GameID = @gid ORDER BY r.RaceID", conn);
            cmd.Parameters.AddWithValue("@gid", gid);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var ships = NInt(r, "ships") ?? 0;
                var classes = NInt(r, "classes") ?? 0;
                // A race with 3 ships and 0 classes is listed; one with 0 ships and 0 classes, or
                // with ships and any classes, is not.
                if (ships > 0 && classes == 0)
                    affected.Add(new AuroraStaleRace
                    {
                        RaceId = r.GetInt32(r.GetOrdinal("RaceID")),
                        Name = NString(r, "RaceName"),
                        Ships = ships,
                    });
            }
        }
        catch (SqliteException) { /* Tables absent: older Aurora. Skip. */ }

        double? age = null;
        try
        {
            // Age is whole seconds between now and the DB file's last write time in UTC.
            var age0 = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                - new DateTimeOffset(File.GetLastWriteTimeUtc(dbPath)).ToUnixTimeSeconds();
            // Clamped at 0, so a file whose write time is ahead of the clock reports age 0 rather
            // than a negative value.
            age = Math.Max(0, (double)age0);
        }
        catch (Exception) { /* ignore; non-fatal */ }

        // IsStale depends only on the ship/class check; DbAgeSeconds is informational and Advice
        // is set whether or not the data is stale.
        var stale = affected.Count > 0;
        return new AuroraStaleness
        {
            IsStale = stale,
            Reason = stale
                ? "ships exist without ship-classes — the source DB was unsaved when read "
                  + "(FCT_ShipClass/FCT_RaceTech are runtime tables flushed only on save). "
                  + "SAVE in Aurora (Ctrl+S) then re-run for reliable known_techs/ship_design."
                : null,
            AffectedRaces = affected,
            DbAgeSeconds = age,
            Advice = "For reliable runtime-table data (known_techs, ship_design): SAVE in Aurora "
                + "(Ctrl+S) immediately before reading, OR read from a save-then-copy DB file.",
        };
    }

    // -- Helpers (null-safe column reads) ------------------------------------

    private static string Sha256File(string path)
    {
        // Hashes the whole file from disk as lowercase hex, 64 characters for the 32-byte digest;
        // any failure returns an empty string instead of throwing, so ReadMeta never fails on
        // hashing.
        try
        {
            using var fs = File.OpenRead(path);
            var hash = SHA256.HashData(fs);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// The helpers below look up the column by name on every call and turn SQL NULL into null, or
    /// into false for NBool.
    /// </summary>
    private static int? NInt(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? (int?)null : r.GetInt32(ord);
    }

    private static double? NDouble(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? (double?)null : r.GetDouble(ord);
    }

    private static string? NString(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? (string?)null : r.GetString(ord);
    }

    /// <summary>
    /// NULL and 0 both read as false, so an unset flag cannot be told apart from an explicit false;
    /// use NBoolN where that matters.
    /// </summary>
    private static bool NBool(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return !r.IsDBNull(ord) && r.GetInt32(ord) != 0;
    }

    /// <summary>
    /// Keeps three states: NULL gives null, 0 gives false, any other integer gives true.
    /// </summary>
    private static bool? NBoolN(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? (bool?)null : r.GetInt32(ord) != 0;
    }
}
