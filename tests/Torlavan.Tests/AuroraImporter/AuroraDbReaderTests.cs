/*
 * Tests the Aurora importer against small SQLite databases that each test builds in its own
 * temporary folder. CreateDb creates every table and column the reader queries, then runs the
 * caller's INSERT statements in the same command. CreateGameDb fills the database with two games,
 * and only game 7 has systems, bodies, races and the other rows. The tests check the static game
 * listing, the full model read and the error result for files that are not game databases. Dispose
 * clears the SQLite connection pools before deleting the folder, so no pooled connection still
 * holds the file.
 */
using Microsoft.Data.Sqlite;
using Torlavan.AuroraImporter;

namespace Torlavan.Tests.AuroraImporter;

public sealed class AuroraDbReaderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and no two tests
    /// share a database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aurora-test").FullName;

    public void Dispose()
    {
        // Pooled connections from earlier reads can keep game.db open, and clearing every pool
        // releases them so the recursive delete can remove the file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Writes a game database with the tables and columns the reader queries, holding the given rows.</summary>
    internal static void CreateDb(string path, string rows)
    {
        // Opening a connection to a path that does not exist yet creates the database file there.
        using var conn = new SqliteConnection($"Data Source={path}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The rows text is appended after the schema script, so one ExecuteNonQuery creates the
        // tables and inserts the rows. The INSERTs name no columns, so each VALUES list must match
        // its table's column count and order as declared here.
        cmd.CommandText = """
            CREATE TABLE FCT_Game (GameID INTEGER, GameName TEXT, GameTime REAL, StartYear INTEGER, DifficultyModifier REAL,
                ResearchSpeed INTEGER, NumberOfSystems INTEGER, DefaultRaceID INTEGER);
            CREATE TABLE GovType (GovTypeID INTEGER, GovName TEXT);
            CREATE TABLE FCT_System (SystemID INTEGER, GameID INTEGER, SystemNumber INTEGER, Stars INTEGER,
                AbundanceModifier REAL, SolSystem INTEGER, SystemTypeID INTEGER);
            CREATE TABLE DIM_KnownSystems (KnownSystemID INTEGER, GameID INTEGER, X REAL, Y REAL);
            CREATE TABLE FCT_Star (StarID INTEGER, SystemID INTEGER, GameID INTEGER, StarTypeID INTEGER, Name TEXT,
                Luminosity REAL, Component INTEGER);
            CREATE TABLE FCT_SystemBody (SystemBodyID INTEGER, SystemID INTEGER, GameID INTEGER, Name TEXT, PlanetNumber INTEGER,
                OrbitNumber INTEGER, BodyClass INTEGER, BodyTypeID INTEGER, Mass REAL, Radius REAL, OrbitalDistance REAL,
                Eccentricity REAL, Bearing REAL, EccentricityDirection REAL, Year REAL, ParentBodyID INTEGER,
                ParentBodyType INTEGER, Xcor REAL, Ycor REAL);
            CREATE TABLE FCT_JumpPoint (WarpPointID INTEGER, GameID INTEGER, SystemID INTEGER, WPLink INTEGER,
                JumpGateStrength INTEGER, JumpGateRaceID INTEGER);
            CREATE TABLE FCT_Race (RaceID INTEGER, GameID INTEGER, NPR INTEGER, SpecialNPRID INTEGER, RaceName TEXT,
                WealthPoints REAL, StartingWealth REAL, AnnualWealth REAL, StartTechPoints REAL, GovTypeID INTEGER,
                ConstructionProduction REAL, MineProduction REAL, Research REAL, ShipBuilding REAL, FuelProduction REAL,
                OrdnanceProduction REAL, FighterProduction REAL, MSPProduction REAL, WealthCreationRate REAL,
                EconomicProdModifier REAL, TerraformingRate REAL, ColonizationSkill REAL);
            CREATE TABLE FCT_Population (PopulationID INTEGER, GameID INTEGER, RaceID INTEGER, SystemID INTEGER,
                SystemBodyID INTEGER, PopName TEXT, Population REAL, Capital INTEGER);
            CREATE TABLE FCT_TechSystem (TechSystemID INTEGER, Name TEXT);
            CREATE TABLE FCT_RaceTech (GameID INTEGER, RaceID INTEGER, TechID INTEGER, Obsolete INTEGER);
            CREATE TABLE FCT_MineralDeposit (SystemBodyID INTEGER, SystemID INTEGER, GameID INTEGER, MaterialID INTEGER,
                Amount REAL, Accessibility REAL, HalfOriginalAmount REAL, OriginalAcc REAL);
            CREATE TABLE FCT_Ship (ShipID INTEGER, GameID INTEGER, RaceID INTEGER);
            CREATE TABLE FCT_ShipClass (ShipClassID INTEGER, GameID INTEGER, RaceID INTEGER);
            """ + rows;
        cmd.ExecuteNonQuery();
    }

    private string CreateGameDb()
    {
        // The file name is fixed and CREATE TABLE has no IF NOT EXISTS, so CreateGameDb can run
        // only once per test instance.
        var path = Path.Combine(_dir, "game.db");
        // Game 7's GameTime of 31557600 is 365.25 days in seconds, and the test expects GameYear
        // 2026.0 from StartYear 2025. Race 2 has SpecialNPRID 1 and owns ship 1 but has no ship
        // class. The deposit's HalfOriginalAmount of 100000 is expected to give an OriginalAmount
        // of 200000.
        CreateDb(path, """
            INSERT INTO FCT_Game VALUES (7, 'Test Game', 31557600, 2025, 1.0, 100, 1000, 1);
            INSERT INTO FCT_Game VALUES (8, 'Empty Game', 0, 2100, 1.0, 100, 10, 2);
            INSERT INTO GovType VALUES (3, 'Democracy');
            INSERT INTO FCT_System VALUES (11, 7, 42, 1, 1.0, 1, 0);
            INSERT INTO DIM_KnownSystems VALUES (42, 0, 1.5, -2.5);
            INSERT INTO FCT_Star VALUES (101, 11, 7, 5, 'Sol', 1.0, 1);
            INSERT INTO FCT_SystemBody VALUES (21, 11, 7, 'Earth', 3, 3, 1, 4, 1.0, 6371, 1.0, 0.0167, 0, 0, 8766, 0, 0, 1.0, 0.0);
            INSERT INTO FCT_JumpPoint VALUES (31, 7, 11, 32, NULL, NULL);
            INSERT INTO FCT_Race VALUES (1, 7, 0, NULL, 'Humans', 100, 1000, 200, 5000, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
            INSERT INTO FCT_Race VALUES (2, 7, 1, 1, 'Old Ones', 0, 0, 0, 0, NULL, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
            INSERT INTO FCT_Population VALUES (51, 7, 1, 11, 21, 'Earth', 8500.5, 1);
            INSERT INTO FCT_TechSystem VALUES (61, 'Trans-Newtonian Technology');
            INSERT INTO FCT_RaceTech VALUES (7, 1, 61, 0);
            INSERT INTO FCT_MineralDeposit VALUES (21, 11, 7, 1, 150000, 0.8, 100000, 1.0);
            INSERT INTO FCT_Ship VALUES (1, 7, 2);
            """);
        return path;
    }

    [Fact]
    public void ReadsGameSummaryAndModelFromDatabase()
    {
        var path = CreateGameDb();

        // The games come back in id order, 7 then 8. Game 7's PopulationCount of 1 matches its
        // single FCT_Population row.
        var games = AuroraDbReader.ListGames(path);
        Assert.Equal([7, 8], games.Select(g => g.GameId));
        Assert.Equal(1, games[0].PopulationCount);
        Assert.Equal(2026.0, games[0].GameYear, 6);

        // Read is given no game id, and the assertions below expect the model of game 7.
        var result = new AuroraDbReader().Read(path);

        Assert.True(result.IsSuccess, result.Error);
        var model = result.Value!;
        Assert.Equal(7, model.Meta.GameId);
        Assert.Equal("Test Game", model.Meta.GameName);
        var system = Assert.Single(model.Systems);
        // The only DIM_KnownSystems row has id 42 and GameID 0. That id equals the system's
        // SystemNumber and not its SystemID 11, yet its coordinates are expected on the system.
        // The star name comes from the FCT_Star row with SystemID 11.
        Assert.Equal(("Sol", 1.5, -2.5), (system.StarName, system.GalacticX, system.GalacticY));
        Assert.Equal("Earth", Assert.Single(model.Bodies).Name);
        Assert.Equal(32, Assert.Single(model.JumpPoints).WpLink);
        // Races[0] is Humans, whose GovTypeID 3 resolves to the single GovType row.
        Assert.Equal("Democracy", model.Races[0].GovTypeName);
        // Race 2 is marked special because its SpecialNPRID column is 1; Humans have NULL there.
        Assert.True(model.Races[1].IsSpecialNpr);
        Assert.True(Assert.Single(model.Populations).Capital);
        var tech = Assert.Single(model.RaceTechs);
        Assert.Equal(("Trans-Newtonian Technology", false), (tech.TechName, tech.Obsolete));
        var deposit = Assert.Single(model.MineralDeposits);
        Assert.Equal(200000, deposit.OriginalAmount);
        // The race with ships but no classes marks the snapshot stale.
        Assert.True(model.Staleness.IsStale);
        // Humans own neither ships nor classes and are not listed. Only race 2, with one ship and
        // no classes, is affected.
        Assert.Equal(2, Assert.Single(model.Staleness.AffectedRaces).RaceId);
    }

    [Fact]
    public void FileThatIsNotAGameDatabaseGivesAnErrorResult()
    {
        var path = Path.Combine(_dir, "notes.db");
        // Plain text gives SQLite no valid header, so reading must fail instead of returning a
        // model.
        File.WriteAllText(path, "this is not a database");

        var result = new AuroraDbReader().Read(path);

        Assert.False(result.IsSuccess);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.Null(result.Value);
        // ListGames gives an empty list for the same file instead of throwing.
        Assert.Empty(AuroraDbReader.ListGames(path));
        // A path with no file behind it is also an unsuccessful result.
        Assert.False(new AuroraDbReader().Read(Path.Combine(_dir, "missing.db")).IsSuccess);
    }
}
