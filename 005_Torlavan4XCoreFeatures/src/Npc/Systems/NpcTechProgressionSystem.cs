using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Research.Components;
using Torlavan4X.Core.Features.Research.Data;

namespace Torlavan4X.Core.Features.Npc.Systems;
