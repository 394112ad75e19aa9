using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;

namespace Torlavan4X.Core.Features.Npc.Systems;
