// Plain stand-in for the Unity engine (namespace UnityEngine): only the members the game calls, and
// what the player in stubs/Player needs to build the scene. Vector and rotation math, transforms,
// components, copies and the input state are real; nothing is drawn or animated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine {

	public struct Vector3 {
		public float x, y, z;

		public Vector3(float x, float y, float z) {
			this.x = x; this.y = y; this.z = z;
		}

		public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
		public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
		public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
		public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }

		public void Set(float newX, float newY, float newZ) {
			x = newX; y = newY; z = newZ;
		}

		public void Normalize() {
			float m = (float)Math.Sqrt(Dot(this, this));
			this = m > 1e-5f ? this / m : zero;
		}

		public static float Dot(Vector3 a, Vector3 b) {
			return a.x*b.x + a.y*b.y + a.z*b.z;
		}

		public static Vector3 Cross(Vector3 a, Vector3 b) {
			return new Vector3(a.y*b.z - a.z*b.y, a.z*b.x - a.x*b.z, a.x*b.y - a.y*b.x);
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x+b.x, a.y+b.y, a.z+b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x-b.x, a.y-b.y, a.z-b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x*d, a.y*d, a.z*d); }
		public static Vector3 operator *(float d, Vector3 a) { return a*d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x/d, a.y/d, a.z/d); }

		public override string ToString() {
			return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
		}
	}

	/// <summary>
	/// A rotation. Euler angles are in degrees and applied z, then x, then y, as in Unity: yaw 90
	/// turns forward (+z) to right (+x).
	/// </summary>
	public struct Quaternion {
		public float x, y, z, w;

		public Quaternion(float x, float y, float z, float w) {
			this.x = x; this.y = y; this.z = z; this.w = w;
		}

		public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

		public static Quaternion operator *(Quaternion a, Quaternion b) {
			return new Quaternion(
				a.w*b.x + a.x*b.w + a.y*b.z - a.z*b.y,
				a.w*b.y + a.y*b.w + a.z*b.x - a.x*b.z,
				a.w*b.z + a.z*b.w + a.x*b.y - a.y*b.x,
				a.w*b.w - a.x*b.x - a.y*b.y - a.z*b.z);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v) {
			Vector3 u = new Vector3(q.x, q.y, q.z);
			Vector3 t = 2f * Vector3.Cross(u, v);
			return v + q.w*t + Vector3.Cross(u, t);
		}

		public static Quaternion Inverse(Quaternion q) {
			return new Quaternion(-q.x, -q.y, -q.z, q.w);
		}

		public static Quaternion AngleAxis(float angle, Vector3 axis) {
			axis.Normalize();
			double half = angle * Math.PI / 360.0;
			float s = (float)Math.Sin(half);
			return new Quaternion(axis.x*s, axis.y*s, axis.z*s, (float)Math.Cos(half));
		}

		public static Quaternion Euler(Vector3 euler) {
			return AngleAxis(euler.y, Vector3.up) * AngleAxis(euler.x, Vector3.right) * AngleAxis(euler.z, Vector3.forward);
		}

		/// <summary>
		/// Turns forward to the given direction, then rolls about it until up lies in the plane of
		/// forward and upwards.
		/// </summary>
		public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
			forward.Normalize();
			Quaternion q = Euler(facing(forward));
			float roll = degrees(Math.Atan2(-Vector3.Dot(upwards, q*Vector3.right), Vector3.Dot(upwards, q*Vector3.up)));
			return q * Euler(new Vector3(0f, 0f, roll));
		}

		public Vector3 eulerAngles {
			get {
				Vector3 e = facing(this*Vector3.forward);
				e.z = degrees(Math.Atan2((this*Vector3.right).y, (this*Vector3.up).y));
				return new Vector3((e.x+360f) % 360f, (e.y+360f) % 360f, (e.z+360f) % 360f);
			}
		}

		/// <summary>
		/// The pitch and yaw that turn forward to the unit direction f.
		/// </summary>
		private static Vector3 facing(Vector3 f) {
			return new Vector3(-degrees(Math.Asin(Math.Max(-1f, Math.Min(1f, f.y)))), degrees(Math.Atan2(f.x, f.z)), 0f);
		}

		private static float degrees(double radians) {
			return (float)(radians * 180.0 / Math.PI);
		}
	}

	public struct Color {
		public float r, g, b, a;

		public Color(float r, float g, float b, float a) {
			this.r = r; this.g = g; this.b = b; this.a = a;
		}

		public Color(float r, float g, float b) : this(r, g, b, 1f) {
		}

		public static Color white { get { return new Color(1f, 1f, 1f); } }
		public static Color red { get { return new Color(1f, 0f, 0f); } }
		public static Color yellow { get { return new Color(1f, 0.92f, 0.016f); } }
		public static Color blue { get { return new Color(0f, 0f, 1f); } }
	}

	public static class Mathf {
		public const float PI = (float)Math.PI;

		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Abs(float f) { return Math.Abs(f); }
		public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
		// As in Unity, 0 counts as positive.
		public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
	}

	public static class Random {
		private static System.Random generator = new System.Random();

		/// <summary>
		/// From 0 to 1, both included.
		/// </summary>
		public static float value { get { return generator.Next(16777217) / 16777216f; } }

		/// <summary>
		/// From min included to max excluded.
		/// </summary>
		public static int Range(int min, int max) {
			return generator.Next(min, max);
		}
	}

	public class Object {
		public string name { get; set; }

		public static implicit operator bool(Object o) {
			return (object)o != null;
		}

		/// <summary>
		/// Copies the original's whole object with its components and children. A component field
		/// that pointed inside the original points at the copy; one that pointed outside stays.
		/// </summary>
		public static T Instantiate<T>(T original) where T : Object {
			GameObject root = original as GameObject ?? ((Component)(Object)original).gameObject;
			Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
			copy(root, null, copies);
			foreach (Object o in new List<Object>(copies.Values)) {
				Component c = o as Component;
				if (c == null || c is Transform)
					continue;
				for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType) {
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						Object value = field.GetValue(c) as Object;
						if (value != null && copies.ContainsKey(value))
							field.SetValue(c, copies[value]);
					}
				}
				c.Copied();
			}
			return (T)copies[original];
		}

		private static void copy(GameObject original, Transform parent, Dictionary<Object, Object> copies) {
			GameObject go = new GameObject(original.name);
			go.SetActive(original.activeSelf);
			Transform t = go.transform;
			t.parent = parent;
			t.localPosition = original.transform.localPosition;
			t.localRotation = original.transform.localRotation;
			t.localScale = original.transform.localScale;
			copies[original] = go;
			copies[original.transform] = t;
			foreach (Component c in original.components) {
				if (c is Transform)
					continue;
				Component k = (Component)c.MemberwiseClone();
				k.gameObject = go;
				go.components.Add(k);
				copies[c] = k;
			}
			foreach (Transform child in original.transform.children)
				copy(child.gameObject, t, copies);
		}
	}

	public sealed class GameObject : Object {
		/// <summary>
		/// Every object made, in order; the player walks it each frame and empties it for a new
		/// scene.
		/// </summary>
		public static List<GameObject> scene = new List<GameObject>();

		internal List<Component> components = new List<Component>();
		private bool active = true;

		public GameObject(string name) {
			this.name = name;
			AddComponent<Transform>();
			scene.Add(this);
		}

		public Transform transform { get { return (Transform)components[0]; } }

		public bool activeSelf { get { return active; } }

		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public void SetActive(bool value) {
			active = value;
		}

		public T AddComponent<T>() where T : Component, new() {
			T c = new T();
			c.gameObject = this;
			components.Add(c);
			return c;
		}

		public T GetComponent<T>() {
			foreach (Component c in components)
				if (c is T found)
					return found;
			return default(T);
		}

		public T[] GetComponents<T>() {
			List<T> found = new List<T>();
			foreach (Component c in components)
				if (c is T t)
					found.Add(t);
			return found.ToArray();
		}
	}

	public class Component : Object {
		public GameObject gameObject;

		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T>() {
			return gameObject.GetComponent<T>();
		}

		/// <summary>
		/// Called on a fresh copy made by Instantiate, for a component to stop sharing its
		/// original's state.
		/// </summary>
		internal virtual void Copied() {
		}
	}

	public class MonoBehaviour : Component {
	}

	public enum Space { World, Self }

	/// <summary>
	/// Position and rotation relative to the parent; the scale is kept but not passed on to
	/// children.
	/// </summary>
	public class Transform : Component {
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = new Vector3(1f, 1f, 1f);
		internal List<Transform> children = new List<Transform>();
		private Transform _parent;

		/// <summary>
		/// Setting it keeps the local position and rotation.
		/// </summary>
		public Transform parent {
			get { return _parent; }
			set {
				if (_parent != null)
					_parent.children.Remove(this);
				_parent = value;
				if (value != null)
					value.children.Add(this);
			}
		}

		public Vector3 position {
			get { return _parent == null ? localPosition : _parent.position + _parent.rotation*localPosition; }
			set { localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation)*(value - _parent.position); }
		}

		public Quaternion rotation {
			get { return _parent == null ? localRotation : _parent.rotation*localRotation; }
			set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation)*value; }
		}

		public Vector3 eulerAngles {
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		public Vector3 forward { get { return rotation*Vector3.forward; } }
		public Vector3 right { get { return rotation*Vector3.right; } }
		public Vector3 up { get { return rotation*Vector3.up; } }

		/// <summary>
		/// Finds a descendant by a path of names such as "A/B/C"; null when a name is missing.
		/// </summary>
		public Transform Find(string n) {
			Transform t = this;
			foreach (string part in n.Split('/')) {
				t = t.children.Find(c => c.gameObject.name == part);
				if (t == null)
					return null;
			}
			return t;
		}

		public void LookAt(Transform target) {
			LookAt(target.position, Vector3.up);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
			rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
		}

		public void Rotate(Vector3 eulers) {
			Rotate(eulers, Space.Self);
		}

		public void Rotate(Vector3 eulers, Space relativeTo) {
			if (relativeTo == Space.Self)
				localRotation = localRotation*Quaternion.Euler(eulers);
			else
				rotation = Quaternion.Euler(eulers)*rotation;
		}
	}

	public class Camera : Component {
	}

	public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

	/// <summary>
	/// Keeps what it is told: the speed, the state played, the trigger parameters and the IK
	/// goals. Nothing is animated, so no trigger is used up.
	/// </summary>
	public class Animator : Component {
		public float speed = 1f;
		public string state;
		private HashSet<string> triggers = new HashSet<string>();
		private Vector3[] ikPositions = new Vector3[4];
		private float[] ikWeights = new float[4];

		public void Play(string stateName) {
			state = stateName;
		}

		public void SetTrigger(string name) {
			triggers.Add(name);
		}

		public void ResetTrigger(string name) {
			triggers.Remove(name);
		}

		public bool GetBool(string name) {
			return triggers.Contains(name);
		}

		public void SetIKPositionWeight(AvatarIKGoal goal, float value) {
			ikWeights[(int)goal] = value;
		}

		public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) {
			ikPositions[(int)goal] = goalPosition;
		}

		public Vector3 GetIKPosition(AvatarIKGoal goal) {
			return ikPositions[(int)goal];
		}

		internal override void Copied() {
			triggers = new HashSet<string>(triggers);
			ikPositions = (Vector3[])ikPositions.Clone();
			ikWeights = (float[])ikWeights.Clone();
		}
	}

	public class ParticleSystem : Component {
		public bool isPlaying;

		public void Play() {
			isPlaying = true;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute {
		public RequireComponent(Type requiredComponent) {
		}
	}

	public class TextAsset : Object {
		public TextAsset(string text) {
			this.text = text;
		}

		public string text { get; private set; }
	}

	public static class Resources {
		/// <summary>
		/// Reads the text file at path in the Resources folder beside the program; null when there
		/// is none.
		/// </summary>
		public static Object Load(string path) {
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			return File.Exists(file) ? textAsset(file) : null;
		}

		/// <summary>
		/// Every file in the folder path of Resources, as text; MoonSharp reads its scripts folder
		/// this way when it finds itself in Unity.
		/// </summary>
		public static Object[] LoadAll(string path, Type systemTypeInstance) {
			string folder = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			return Directory.Exists(folder) ? Array.ConvertAll(Directory.GetFiles(folder), textAsset) : new Object[0];
		}

		private static Object textAsset(string file) {
			return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) };
		}
	}

	/// <summary>
	/// The buttons held and released and the axes of this frame, set by the player.
	/// </summary>
	public static class Input {
		public static HashSet<string> held = new HashSet<string>();
		public static HashSet<string> released = new HashSet<string>();
		public static Dictionary<string, float> axes = new Dictionary<string, float>();

		public static bool GetButton(string buttonName) {
			return held.Contains(buttonName);
		}

		public static bool GetButtonUp(string buttonName) {
			return released.Contains(buttonName);
		}

		public static float GetAxis(string axisName) {
			float value;
			return axes.TryGetValue(axisName, out value) ? value : 0f;
		}
	}

	public static class Time {
		/// <summary>
		/// Seconds of the last frame, set by the player.
		/// </summary>
		public static float deltaTime = 0.02f;
	}

	public static class Screen {
		public static bool lockCursor;
	}

	public static class Cursor {
		public static bool visible = true;
	}

	public static class Application {
		/// <summary>
		/// Set by Quit; the player ends on it.
		/// </summary>
		public static bool quitRequested;

		public static void Quit() {
			quitRequested = true;
		}
	}
}
