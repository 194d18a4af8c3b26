/*
 * Registers the wind chime block entity class under its namespaced name at mod startup.
 */
using Vintagestory.API.Common;

namespace ImmersiveLanterns
{
    public class ModSystemWindChimes : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockEntityClass("ImmersiveLanterns.BlockEntityWindChime", typeof(BlockEntityWindChime));
        }
    }
}
