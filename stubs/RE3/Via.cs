// Stand-in for the game: the engine's via.* scene types (GameObject, Transform, SceneManager and
// its camera, Motion), plain classes holding the state the plug-in's calls change.
using REFrameworkNET;

namespace via
{
    public class GameObject
    {
        public GameObject(string name)
        {
            Name = name;
            Transform = new Transform(this);
        }

        public string Name { get; set; }
        public Transform Transform { get; }
        public List<object> Components { get; } = new();

        public object getComponent(TypeDefinition type) => Components.FirstOrDefault(c => c.GetType().FullName == type.FullName);
    }

    public class Transform
    {
        private vec3 _position = vec3.Of(0, 0, 0);
        private vec3 _localScale = vec3.Of(1, 1, 1);

        public Transform(GameObject owner) => GameObject = owner;

        public GameObject GameObject { get; }
        public Transform Child { get; set; }
        public Transform Next { get; set; }

        public vec3 Position
        {
            get => _position.Copy();
            set => _position = value.Copy();
        }

        public vec3 LocalScale
        {
            get => _localScale.Copy();
            set => _localScale = value.Copy();
        }
    }

    public class Camera
    {
        public Camera(GameObject owner) => GameObject = owner;

        public GameObject GameObject { get; }
    }

    public class SceneView
    {
        public Camera PrimaryCamera { get; set; }
    }

    public class SceneManager
    {
        public SceneView MainView { get; } = new();
    }
}

namespace via.motion
{
    public class Motion
    {
        public float SecondaryPlaySpeed { get; set; } = 1.0f;
    }
}
