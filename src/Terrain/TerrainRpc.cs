/*
 * Carries terrain changes to the client that owns a terrain compiler. Register attaches the edit
 * and restore handlers to the compiler's network view. Send and SendRestore invoke them by name.
 * Both handlers act only on the owner and reject packages with another Version. They read entries
 * in a fixed order, write into the compiler's height and paint arrays, and then call Finish to
 * save the compiler, refresh the heightmap and reset grass. Edits are relative to the current
 * terrain, while restores write stored absolute values.
 */
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// Heightmap edits reach the terrain owner through RPCs on the terrain compiler's network view.
    /// </summary>
    internal static class TerrainRpc
    {
        // Written first in every package, so a client on another format refuses it rather than
        // misreading it.
        public const int Version = 2;
        /// <summary>
        /// Both names are used for registering and for invoking, so sender and owner must agree on
        /// them.
        /// </summary>
        private const string EditRpc = "BetterHoe_Edit";
        private const string RestoreRpc = "BetterHoe_Restore";

        /// <summary>Limit for the level delta of a single vertex.</summary>
        public const float MaxLevelDelta = 8f;

        /// <summary>Registers the edit and restore RPCs on the compiler's network view.</summary>
        public static void Register(TerrainComp compiler)
        {
            // A compiler without a view, or not yet initialized, gets no handlers, and RPCs sent
            // to it find no handler here.
            if (compiler.m_nview == null || !compiler.m_initialized)
            {
                return;
            }
            // The sender id is ignored. Whether a handler acts is decided by the owner check
            // inside it.
            compiler.m_nview.Register<ZPackage>(EditRpc, (long _, ZPackage package) => OnEdit(compiler, package));
            compiler.m_nview.Register<ZPackage>(RestoreRpc, (long _, ZPackage package) => OnRestore(compiler, package));
        }

        /// <summary>
        /// Writes previously captured terrain back. Unlike edits this carries absolute values, so
        /// replaying it any number of times lands the same result.
        /// </summary>
        public static bool SendRestore(TerrainComp compiler, ZPackage package)
        {
            // True only means the RPC was invoked, not that the owner has applied it.
            if (compiler.m_nview == null || !compiler.m_nview.IsValid())
            {
                return false;
            }
            compiler.m_nview.InvokeRPC(RestoreRpc, package);
            return true;
        }

        private static void OnRestore(TerrainComp compiler, ZPackage package)
        {
            // Only the owner writes the arrays, so each batch is applied once, by one client.
            if (compiler == null || !compiler.m_initialized || !compiler.m_nview.IsValid() || !compiler.m_nview.IsOwner())
            {
                return;
            }
            int version = package.ReadInt();
            if (version != Version)
            {
                Jotunn.Logger.LogWarning($"Ignoring a terrain restore with version {version}; this client uses version {Version}.");
                return;
            }

            Vector3 center = package.ReadVector3();
            float radius = package.ReadSingle();

            int heightCount = package.ReadInt();
            for (int i = 0; i < heightCount; i++)
            {
                // All fields are read before the bounds check, so a skipped entry still leaves the
                // package aligned on the next entry.
                int index = package.ReadInt();
                bool modified = package.ReadBool();
                float level = package.ReadSingle();
                float smooth = package.ReadSingle();
                if (index < 0 || index >= compiler.m_modifiedHeight.Length)
                {
                    continue;
                }
                compiler.m_modifiedHeight[index] = modified;
                compiler.m_levelDelta[index] = level;
                compiler.m_smoothDelta[index] = smooth;
            }

            int paintCount = package.ReadInt();
            for (int i = 0; i < paintCount; i++)
            {
                int index = package.ReadInt();
                bool modified = package.ReadBool();
                // Restores carry all four channels, including alpha, while edits carry only RGB.
                Color color = new Color(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
                if (index < 0 || index >= compiler.m_paintMask.Length)
                {
                    continue;
                }
                compiler.m_modifiedPaint[index] = modified;
                compiler.m_paintMask[index] = color;
            }

            // A restore with no height entries is finished as paint-only.
            Finish(compiler, center, radius, heightCount == 0);
        }

        /// <summary>Publishes an encoded edit batch to the clients that can see it.</summary>
        public static bool Send(TerrainComp compiler, ZPackage package)
        {
            if (compiler.m_nview == null || !compiler.m_nview.IsValid())
            {
                return false;
            }
            compiler.m_nview.InvokeRPC(EditRpc, package);
            return true;
        }

        /// <summary>
        /// Applies an edit batch and posts the heightmap once for all of it.
        /// </summary>
        private static void OnEdit(TerrainComp compiler, ZPackage package)
        {
            if (compiler == null || !compiler.m_initialized || !compiler.m_nview.IsValid() || !compiler.m_nview.IsOwner())
            {
                return;
            }
            int version = package.ReadInt();
            if (version != Version)
            {
                Jotunn.Logger.LogWarning($"Ignoring a terrain edit with version {version}; this client uses version {Version}.");
                return;
            }

            Vector3 center = package.ReadVector3();
            float radius = package.ReadSingle();
            float originY = compiler.transform.position.y;
            // Row length used to turn an index back into vertex coordinates, matching the stride
            // Pack used on the sending side.
            int width = compiler.m_pitch;
            Heightmap map = compiler.m_hmap;

            int heightCount = package.ReadInt();
            for (int i = 0; i < heightCount; i++)
            {
                int index = package.ReadInt();
                HeightMode mode = (HeightMode)package.ReadByte();
                float value = package.ReadSingle();
                float weight = package.ReadSingle();
                if (index < 0 || index >= compiler.m_modifiedHeight.Length)
                {
                    continue;
                }

                if (mode == HeightMode.Reset)
                {
                    // Fading back to nothing removes this share of the level and smooth deltas.
                    float keep = 1f - Mathf.Clamp01(weight);
                    compiler.m_levelDelta[index] *= keep;
                    compiler.m_smoothDelta[index] *= keep;
                    if (keep <= 0f)
                    {
                        compiler.m_modifiedHeight[index] = false;
                    }
                    continue;
                }

                // Index to vertex coordinates: with pitch 65, index 133 is column 3, row 2.
                float current = map.GetHeight(index % width, index / width);
                // Set turns the world height into a map-relative one and moves toward it by
                // weight. With current 10, value 15, originY 0 and weight 0.5, the target is 12.5.
                // Add ignores weight.
                float target = mode == HeightMode.Add ? current + value : Mathf.Lerp(current, value - originY, Mathf.Clamp01(weight));
                // Expressed as a change from the current terrain.
                float desired = (target - current) + compiler.m_smoothDelta[index];
                // Smoothing is folded into the level delta.
                compiler.m_smoothDelta[index] = 0f;
                // Adding the old smooth delta before zeroing it keeps the vertex's total offset.
                // With level 1, smooth 0.5 and a change of 2, level becomes 3.5 and smooth becomes
                // 0. The result is then clamped, so level 7 plus a change of 3 stops at 8.
                compiler.m_levelDelta[index] = Mathf.Clamp(compiler.m_levelDelta[index] + desired, -MaxLevelDelta, MaxLevelDelta);
                compiler.m_modifiedHeight[index] = true;
            }

            int paintCount = package.ReadInt();
            for (int i = 0; i < paintCount; i++)
            {
                int index = package.ReadInt();
                float red = package.ReadSingle();
                float green = package.ReadSingle();
                float blue = package.ReadSingle();
                if (index < 0 || index >= compiler.m_paintMask.Length)
                {
                    continue;
                }
                // The existing alpha is kept. Only red, green and blue are replaced.
                Color color = compiler.m_paintMask[index];
                color.r = red;
                color.g = green;
                color.b = blue;
                compiler.m_paintMask[index] = color;
                compiler.m_modifiedPaint[index] = true;
            }

            Finish(compiler, center, radius, heightCount == 0);
        }

        private static void Finish(TerrainComp compiler, Vector3 center, float radius, bool paintOnly)
        {
            // Records the operation count and the last affected area on the compiler before
            // saving.
            compiler.m_operations++;
            compiler.m_lastOpPoint = center;
            compiler.m_lastOpRadius = radius;
            compiler.Save(false);
            // Pokes the heightmap once for the whole batch, passing whether the batch was
            // paint-only.
            compiler.m_hmap.Poke(1, paintOnly);

            // Grass over the edited area is reset so it follows the new ground.
            if (ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(center, radius);
            }
        }
    }
}
