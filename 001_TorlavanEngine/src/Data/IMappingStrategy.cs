/*
 * Declares one operation that applies a MappingRule to an entity, given a JSON root element and a
 * ComponentRegistry.
 */
using System.Text.Json;
using Torlavan.Api;
using Torlavan.Engine.ECS;

namespace Torlavan.Engine.Data;

public interface IMappingStrategy
{
    void Apply(IEntityRef entity, JsonElement jsonRoot, MappingRule rule, ComponentRegistry registry);
}
