using Torlavan.Api;
using Torlavan.Api.Modding;
using Torlavan4X.Core.Features.Academy.Components;
using Torlavan4X.Core.Features.Industry.Components;
using Torlavan4X.Core.Components;

namespace Torlavan4X.Core.Features.Academy.Systems;

/// <summary>
/// System that generates crew on a time-based schedule
/// Each Academy produces crew at a rate determined by its training level
/// Crew is added to the empire's CrewPool for use by other systems
/// </summary>
[ModSystem(SystemGroup.PreSimFlow)]
public sealed class CrewTrainingSystem : ISystem
{
    /// <summary>
    /// A Julian year of 365.25 days, so production rates are per year of simulated time.
    /// </summary>
    private const double SecondsPerYear = 31557600.0;
    
    // Crew production rates per level (crew per year per academy)
    private const double Level1Production = 1000.0;
    private const double Level2Production = 500.0;
    private const double Level3Production = 333.0;
    private const double Level4Production = 250.0;
    private const double Level5Production = 200.0;

    /// <summary>Advances crew production accumulators for colonies with academies; scaled by sim DeltaTime.</summary>  
    public void Update(IWorld world, GameTime time)
    {
        double dt = time.DeltaTime;
        if (dt <= 0) return;
        
        // Process each colony with an Academy ship
        world.ForEach((EntityId colonyId, ref ColonyComponent colony, 
                      ref ColonyIndustryCapacityComponent capacity,
                      ref ColonyAcademyComponent academy) =>
        {
            int academyCount = Math.Max(0, capacity.AcademyCount);
            if (academyCount <= 0) return;

            // Calculate crew production for this tick
            double productionRate = GetProductionRate(academy.TrainingLevel);
            // Example: at Level2, 3 academies and a 1 hour tick give 500 * 3 * 3600 / 31557600,
            // about 0.171 crew. Whole crew appears after about 6 such ticks.
            double crewGenerated = productionRate * academyCount * (dt / SecondsPerYear);
            
            // Add to accumulator
            academy.CrewProductionAccumulator += crewGenerated;
            
            // Only whole crew leave the accumulator. The fraction carries over so slow rates still
            // produce crew over time.
            int wholeCrew = (int)academy.CrewProductionAccumulator;
            if (wholeCrew > 0)
            {
                academy.CrewProductionAccumulator -= wholeCrew;
                academy.TotalCrewGenerated += wholeCrew;
                
                // Add to empire's crew pool at the academy's training level
                AddCrewToEmpirePool(world, colony.OwnerRaceId, academy.TrainingLevel, wholeCrew);
            }
        });
    }

    /// <summary>
    /// An unknown level is paid at the Level1 rate.
    /// </summary>
    private static double GetProductionRate(CrewTrainingLevel level)
    {
        return level switch
        {
            CrewTrainingLevel.Level1 => Level1Production,
            CrewTrainingLevel.Level2 => Level2Production,
            CrewTrainingLevel.Level3 => Level3Production,
            CrewTrainingLevel.Level4 => Level4Production,
            CrewTrainingLevel.Level5 => Level5Production,
            _ => Level1Production
        };
    }

    private static void AddCrewToEmpirePool(IWorld world, EntityId raceId, CrewTrainingLevel level, int amount)
    {
        var race = world.GetEntity(raceId);
        // Retries with generation 0, so races stored under generation 0 still receive crew. If the
        // race has no pool, the crew is counted in TotalCrewGenerated but never added to any pool.
        if (race is null && raceId.Generation != 0)
            race = world.GetEntity(new EntityId(raceId.Id, Generation: 0));
        if (race is null || !race.Has<CrewPoolComponent>())
        {
            return;
        }

        // Use proper component accessor for write operations
        ref var pool = ref race.Get<CrewPoolComponent>();
        pool.AddCrew(level, amount);
    }
}
