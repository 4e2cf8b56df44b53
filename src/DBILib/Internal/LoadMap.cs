using System;
using System.Collections.Generic;

namespace LEGO.DBILib.Internal
{
    /// <summary>
    /// The objects of one load by their refID, so that later elements can refer to earlier ones.
    /// A refID of -1 (attribute missing) registers nothing and resolves to null; an id that was
    /// never registered is an error in the file.
    /// </summary>
    internal class LoadMap
    {
        internal List<BrickGroupSystem> brickGroupSystems = new List<BrickGroupSystem>();

        readonly List<Brick> bricks = new List<Brick>();
        readonly Dictionary<Type, Dictionary<int, object>> byType = new Dictionary<Type, Dictionary<int, object>>();

        T Add<T>(int refId) where T : new()
        {
            T item = new T();
            if (refId >= 0)
            {
                if (!byType.TryGetValue(typeof(T), out var map))
                    byType[typeof(T)] = map = new Dictionary<int, object>();
                map[refId] = item;
            }
            return item;
        }

        T Get<T>(int refId) where T : class
        {
            if (refId < 0)
                return null;
            if (byType.TryGetValue(typeof(T), out var map) && map.TryGetValue(refId, out object item))
                return (T)item;
            throw new FormatException(String.Format("Reference to unknown {0} {1}", typeof(T).Name, refId));
        }

        internal CameraInfo AddCamera(int refId) { return Add<CameraInfo>(refId); }

        internal Brick AddBrick(int refId)
        {
            Brick brick = Add<Brick>(refId);
            bricks.Add(brick);
            return brick;
        }

        internal Part AddPart(int refId) { return Add<Part>(refId); }

        internal Bone AddBone(int refId) { return Add<Bone>(refId); }

        internal Explode AddExplode(int refId) { return Add<Explode>(refId); }

        internal Step AddStep(int refId) { return Add<Step>(refId); }

        internal SubBuild AddSubBuild(int refId) { return Add<SubBuild>(refId); }

        internal Brick GetBrick(int refId) { return Get<Brick>(refId); }

        internal Part GetPart(int refId) { return Get<Part>(refId); }

        internal Bone GetBone(int refId) { return Get<Bone>(refId); }

        internal Explode GetExplode(int refId) { return Get<Explode>(refId); }

        internal CameraInfo GetCamera(int refId) { return Get<CameraInfo>(refId); }

        /// <summary>
        /// Every brick of the load, in file order.
        /// </summary>
        internal List<Brick> GetBricks() { return bricks; }
    }
}
