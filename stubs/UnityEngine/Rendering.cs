// Stands in for Unity's rendering objects: meshes, renderers, cameras, lights, textures, particles, LODs, joints,
// and the post processing stack's depth of field. Nothing is drawn; the objects keep what is set on them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.PostProcessing
{
    public class DepthOfFieldModel
    {
        public bool enabled;
    }

    public class PostProcessingProfile : ScriptableObject
    {
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
    }

    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];

        /// <summary>stand-in only: false for a mesh whose data scripts may not read, as an import setting gives.</summary>
        public bool readable = true;

        public Bounds bounds;
        public bool isReadable => readable;

        /// <summary>Copies in and out, as Unity does; setting them fits the bounds around them.</summary>
        public Vector3[] vertices
        {
            get => Readable(_vertices);
            set
            {
                _vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public BoneWeight[] boneWeights
        {
            get => Readable(_boneWeights);
            set => _boneWeights = (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = (Matrix4x4[])value.Clone();
        }

        public int vertexCount => _vertices.Length;

        private T[] Readable<T>(T[] data)
        {
            if (!readable) throw new InvalidOperationException("Not allowed to access vertices on mesh '" + name + "'");
            return (T[])data.Clone();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var fitted = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) fitted.Encapsulate(v);
            bounds = fitted;
        }

        internal override Object Copy()
        {
            var copy = (Mesh)base.Copy();
            copy._vertices = (Vector3[])_vertices.Clone();
            copy._boneWeights = (BoneWeight[])_boneWeights.Clone();
            copy._bindposes = (Matrix4x4[])_bindposes.Clone();
            copy.readable = true;
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public bool allowOcclusionWhenDynamic = true;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        private ParticleSystemSimulationSpace _space = ParticleSystemSimulationSpace.World;
        private ParticleSystemScalingMode _scaling = ParticleSystemScalingMode.Local;

        public MainModule main => new MainModule { system = this };

        /// <summary>Writes through to its particle system, as Unity's module does.</summary>
        public struct MainModule
        {
            internal ParticleSystem system;

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => system._space;
                set => system._space = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => system._scaling;
                set => system._scaling = value;
            }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();

        internal override void Remap(Dictionary<Object, Object> map)
        {
            var lods = new LOD[_lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                Renderer[] renderers = (Renderer[])_lods[i].renderers.Clone();
                for (int r = 0; r < renderers.Length; r++)
                    if (renderers[r] != null && map.TryGetValue(renderers[r], out Object copy)) renderers[r] = (Renderer)copy;
                lods[i] = new LOD(_lods[i].screenRelativeTransitionHeight, renderers);
            }
            _lods = lods;
        }
    }

    public class Joint : Component { }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called after each enabled camera has rendered the frame.</summary>
        public static CameraCallback onPostRender;

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
    }

    public class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.Soft;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The format and mipChain are ignored: each pixel keeps the full color it was given,
        /// whereas Unity stores it in the chosen format, so an RGB24 texture there, for one, gives
        /// back opaque alpha.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// Coordinates are neither wrapped nor clamped here: an x past the width lands in the next
        /// row and an index outside the array throws, whereas Unity clamps or repeats them by the
        /// wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public Color32[] GetPixels32()
        {
            var colors = new Color32[_pixels.Length];
            for (int i = 0; i < colors.Length; i++) colors[i] = _pixels[i];
            return colors;
        }

        /// <summary>
        /// Empty here, while Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        internal override Object Copy()
        {
            var copy = (Texture2D)base.Copy();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }
}
