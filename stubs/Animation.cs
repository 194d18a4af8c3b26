// Stand-in for the game's API: shapes read from the game's shape JSON, animators that keep a pose per
// element, and the player's animation managers with their head controller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameHost;
using Newtonsoft.Json;

namespace Vintagestory.API.Common
{
    public class Shape
    {
        public ShapeElement[] Elements = Array.Empty<ShapeElement>();
        public Animation[] Animations = Array.Empty<Animation>();
        public Dictionary<string, string> Textures = new Dictionary<string, string>();

        /// <summary>Reads the shape file at domain:path from the assets, or null where there is none.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            string file = (api as GameClient)?.AssetFile(shapePath);
            return file != null && File.Exists(file) ? JsonConvert.DeserializeObject<Shape>(File.ReadAllText(file)) : null;
        }
    }

    public class ShapeElement
    {
        public string Name;
        public ShapeElement[] Children;
        public AttachmentPoint[] AttachmentPoints;
    }

    public class AttachmentPoint
    {
        public string Code;
    }

    public class Animation
    {
        public string Name;
        public string Code;
    }

    public class ElementPose
    {
        public ShapeElement ForElement;
        public float degOffX, degOffY, degOffZ;
    }

    public class AttachmentPointAndPose
    {
        public AttachmentPoint AttachPoint;
        /// <summary>Pose of the element that holds the attachment point.</summary>
        public ElementPose CachedPose;
    }

    public abstract class AnimatorBase
    {
        public readonly List<ElementPose> Poses = new List<ElementPose>();
        public readonly List<string> ActiveAnimationCodes = new List<string>();
        private readonly Dictionary<string, AttachmentPointAndPose> attachmentPoints = new Dictionary<string, AttachmentPointAndPose>();
        private readonly Shape shape;

        protected AnimatorBase(Shape shape)
        {
            this.shape = shape;
            AddPoses(shape.Elements);
        }

        private void AddPoses(ShapeElement[] elements)
        {
            foreach (var element in elements ?? Array.Empty<ShapeElement>())
            {
                var pose = new ElementPose { ForElement = element };
                Poses.Add(pose);
                foreach (var ap in element.AttachmentPoints ?? Array.Empty<AttachmentPoint>())
                    attachmentPoints[ap.Code] = new AttachmentPointAndPose { AttachPoint = ap, CachedPose = pose };
                AddPoses(element.Children);
            }
        }

        public ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
            => Poses.FirstOrDefault(p => string.Equals(p.ForElement.Name, name, stringComparison));

        public AttachmentPointAndPose GetAttachmentPointPose(string code)
            => attachmentPoints.TryGetValue(code, out var ap) ? ap : null;

        /// <summary>Starts an animation that the shape has; any other code is refused.</summary>
        public bool StartAnimation(AnimationMetaData meta)
        {
            if (!shape.Animations.Any(a => a.Code == meta.Code)) return false;
            if (!ActiveAnimationCodes.Contains(meta.Code)) ActiveAnimationCodes.Add(meta.Code);
            return true;
        }
    }

    public class ClientAnimator : AnimatorBase
    {
        public ClientAnimator(Shape shape) : base(shape) { }

        public void OnFrame(float dt) => calculateMatrices(dt);

        /// <summary>Builds the frame's matrices from the poses; nothing renders here, so none are kept.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void calculateMatrices(float dt) { }
    }

    public interface IAnimationManager
    {
        AnimatorBase Animator { get; }
    }

    public class AnimationManager : IAnimationManager
    {
        public AnimatorBase Animator { get; }
        public PlayerHeadController HeadController;

        public AnimationManager(AnimatorBase animator) { Animator = animator; }
    }

    public class PlayerAnimationManager : AnimationManager
    {
        public PlayerAnimationManager(AnimatorBase animator) : base(animator) { }
    }

    public class PlayerHeadController
    {
        protected EntityPlayer entity;

        public PlayerHeadController(IAnimationManager animator, EntityPlayer entity, Shape entityShape) { this.entity = entity; }

        /// <summary>Turns the head toward the view; the stand-in has no head to turn.</summary>
        public virtual void OnFrame(float dt) { }
    }
}
