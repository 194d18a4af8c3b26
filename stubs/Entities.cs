// Stand-in for the game's API: entities, the player entity and its position.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    /// <summary>
    /// Entities here carry only an API, a position with motion, ground contact and a client shape,
    /// far less than the game's entities.
    /// </summary>
    public class Entity
    {
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        public EntityProperties Properties = new EntityProperties();
        public bool OnGround = true;
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public Vec3d Motion = new Vec3d(0, 0, 0);

        public Vec3d XYZ => new Vec3d(X, Y, Z);
    }

    public class EntityProperties
    {
        public EntityClientProperties Client = new EntityClientProperties();
    }

    public class EntityClientProperties
    {
        public Shape LoadedShapeForEntity;
    }
}

namespace Vintagestory.API.Common
{
    public class EntityPlayer : Entity
    {
        public float BodyYaw;
        public ItemSlot RightHandItemSlot = new ItemSlot();
        public ItemSlot LeftHandItemSlot = new ItemSlot();
        /// <summary>First-person animations.</summary>
        public IAnimationManager AnimManager;
        /// <summary>Third-person animations.</summary>
        public PlayerAnimationManager TpAnimManager;
    }
}
