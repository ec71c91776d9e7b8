// Stand-in for the Unity engine: the vector math, the frame clock, and game objects with their
// components and behaviours, which the engine creates (Awake) and runs every frame (Update).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector3(float x,float y,float z)
    {
        public static readonly Vector3 up=new(0,1,0);
        public float sqrMagnitude=>x*x+y*y+z*z;
        public static Vector3 operator+(Vector3 a,Vector3 b)=>new(a.x+b.x,a.y+b.y,a.z+b.z);
        public static Vector3 operator-(Vector3 a,Vector3 b)=>new(a.x-b.x,a.y-b.y,a.z-b.z);
        public static Vector3 operator*(Vector3 a,float f)=>new(a.x*f,a.y*f,a.z*f);
        public static Vector3 Cross(Vector3 a,Vector3 b)=>new(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x);
    }

    // A rotation; Euler angles in degrees, applied as Unity does: z, then x, then y.
    public record struct Quaternion(float x,float y,float z,float w)
    {
        public static Quaternion operator*(Quaternion a,Quaternion b)=>new(a.w*b.x+a.x*b.w+a.y*b.z-a.z*b.y,a.w*b.y+a.y*b.w+a.z*b.x-a.x*b.z,a.w*b.z+a.z*b.w+a.x*b.y-a.y*b.x,a.w*b.w-a.x*b.x-a.y*b.y-a.z*b.z);
        public static Vector3 operator*(Quaternion q,Vector3 v){var u=new Vector3(q.x,q.y,q.z);var t=Vector3.Cross(u,v)*2;return v+t*q.w+Vector3.Cross(u,t);}
        private static Quaternion Axis(float x,float y,float z,float degrees){var h=degrees*Math.PI/360;var s=(float)Math.Sin(h);return new(x*s,y*s,z*s,(float)Math.Cos(h));}
        public static Quaternion Euler(float x,float y,float z)=>Axis(0,1,0,y)*Axis(1,0,0,x)*Axis(0,0,1,z);
        /// <summary>
        /// The upwards argument is ignored here, so roll is always zero; Unity uses upwards to set
        /// the roll. A zero forward gives NaN angles here, while Unity returns the identity
        /// rotation.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward,Vector3 upwards)=>Euler(Degrees(-Math.Asin(forward.y/Math.Sqrt(forward.sqrMagnitude))),Degrees(Math.Atan2(forward.x,forward.z)),0);
        public Vector3 eulerAngles=>new(Degrees(Math.Asin(Math.Clamp(2*(w*x-y*z),-1,1))),Degrees(Math.Atan2(2*(x*z+w*y),1-2*(x*x+y*y))),Degrees(Math.Atan2(2*(x*y+w*z),1-2*(x*x+z*z))));
        private static float Degrees(double radians)=>(float)((radians*180/Math.PI+360)%360);
    }

    /// <summary>
    /// In this stub the clock advances only by 0.02 s per MonoBehaviour.Frame, unlike Unity, where
    /// it follows real time since startup.
    /// </summary>
    public static class Time{public static float realtimeSinceStartup{get;internal set;}}

    public class GameObject(string name)
    {
        private readonly List<Component> components=new();
        public string name{get;}=name;
        public T AddComponent<T>() where T:Component,new()
        {
            var c=new T{gameObject=this};components.Add(c);
            if(c is MonoBehaviour b){MonoBehaviour.Live.Add(b);b.Call("Awake");}
            return c;
        }
        public T GetComponent<T>()=>components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type)=>components.FirstOrDefault(type.IsInstanceOfType);
    }
    public class Component{public GameObject gameObject{get;internal set;}}
    public class MonoBehaviour:Component
    {
        internal static readonly List<MonoBehaviour> Live=new();
        internal void Call(string message)=>GetType().GetMethod(message,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(this,null);
        // The engine's frame: 20 ms pass, then every live behaviour's Update runs.
        public static void Frame(){Time.realtimeSinceStartup+=0.02f;foreach(var b in Live.ToArray())b.Call("Update");}
    }
}
