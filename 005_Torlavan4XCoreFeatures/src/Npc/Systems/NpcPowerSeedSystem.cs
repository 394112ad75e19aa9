using Torlavan.Api;
using Torlavan.Api.Systems;
using Torlavan.Core.Systems;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.Race.Components;

namespace Torlavan4X.Core.Features.Npc.Systems;
