// Stand-in for Unity's engine, not the engine itself: URP's post-processing volume, holding its settings.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { }

    public class VolumeComponent
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : Object
    {
        private readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
        /// <summary>
        /// The overrides argument is ignored; in URP, passing true marks each parameter of the new
        /// component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }
    }

    public class Volume : Behaviour
    {
        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public FloatParameter threshold { get; } = new FloatParameter();
        public FloatParameter intensity { get; } = new FloatParameter();
        public FloatParameter scatter { get; } = new FloatParameter();
    }
}
