// Stand-in for SharpGLTF.Toolkit (not served here): the scene builder Pixy's exporter turns into a glTF model.
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using SharpGLTF.Geometry;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace SharpGLTF.Scenes
{
    public class NodeBuilder
    {
        public NodeBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }
        public Matrix4x4 LocalMatrix { get; set; } = Matrix4x4.Identity;
        public JsonNode Extras { get; set; }
    }

    public class SceneBuilder
    {
        private readonly List<(IMeshBuilder<MaterialBuilder> Mesh, NodeBuilder Node)> _instances = new();

        public void AddRigidMesh(IMeshBuilder<MaterialBuilder> mesh, NodeBuilder node)
            => _instances.Add((mesh, node));

        public void AddRigidMesh(IMeshBuilder<MaterialBuilder> mesh, Matrix4x4 transform)
            => _instances.Add((mesh, new NodeBuilder(mesh.Name) { LocalMatrix = transform }));

        /// <summary>One scene node per added mesh; materials shared between meshes are written once.</summary>
        public ModelRoot ToGltf2()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("Default");
            var materials = new Dictionary<MaterialBuilder, Material>();
            Material Resolve(MaterialBuilder builder)
            {
                if (!materials.TryGetValue(builder, out var material))
                    materials[builder] = material = builder.WriteTo(model);
                return material;
            }

            foreach (var (mesh, node) in _instances)
            {
                var written = scene.CreateNode(node.Name);
                written.LocalMatrix = node.LocalMatrix;
                written.Mesh = mesh.WriteTo(model, Resolve);
                if (node.Extras != null) written.Extras = node.Extras.DeepClone();
            }
            model.MergeBuffers();
            return model;
        }
    }
}
