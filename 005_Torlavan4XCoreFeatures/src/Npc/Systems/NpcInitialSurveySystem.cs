using Torlavan.Api;
using Torlavan.Api.Data;
using Torlavan.Api.Curation;
using Torlavan.Api.Diagnostics;
using Torlavan.Api.Systems;
using Torlavan4X.Core.Features.Mining.Components;
using Torlavan4X.Core.Features.Npc.Data;
using Torlavan4X.Core.Features.Race;
using Torlavan4X.Core.Features.SpaceMovement;
using Torlavan4X.Core.Features.Star.Calculations;
using Torlavan4X.Core.Features.Star.Components;
using Torlavan4X.Core.Runtime;

namespace Torlavan4X.Core.Features.Npc.Systems;
