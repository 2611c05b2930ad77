// Plain stand-in for Unity's UI package (namespaces UnityEngine.UI and UnityEngine.Events) and for
// UnityEngine.Audio, which the game only imports: texts, input fields, dropdowns and buttons keep
// what they are given and call their listeners; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Audio {

	// A namespace needs a type in it to be imported.
	public class AudioMixer : Object {
	}
}

namespace UnityEngine.Events {

	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public class UnityEvent {
		private List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) {
			listeners.Add(call);
		}

		public void Invoke() {
			foreach (UnityAction call in listeners.ToArray())
				call();
		}
	}

	public class UnityEvent<T0> {
		private List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) {
			listeners.Add(call);
		}

		public void Invoke(T0 arg0) {
			foreach (UnityAction<T0> call in listeners.ToArray())
				call(arg0);
		}
	}
}

namespace UnityEngine.UI {
	using UnityEngine.Events;

	public class Text : Component {
		public string text = "";
	}

	public class InputField : Component {
		public class OnChangeEvent : UnityEvent<string> {
		}

		public OnChangeEvent onValueChanged = new OnChangeEvent();
		private string m_Text = "";

		/// <summary>
		/// Setting a different text calls the onValueChanged listeners with it.
		/// </summary>
		public string text {
			get { return m_Text; }
			set {
				if (m_Text == value)
					return;
				m_Text = value;
				onValueChanged.Invoke(value);
			}
		}
	}

	public class Dropdown : Component {
		public class OptionData {
			public string text;

			public OptionData(string text) {
				this.text = text;
			}
		}

		public List<OptionData> options = new List<OptionData>();
		private int m_Value;

		/// <summary>
		/// The chosen option, kept within the options.
		/// </summary>
		public int value {
			get { return m_Value; }
			set { m_Value = System.Math.Max(0, System.Math.Min(value, options.Count-1)); }
		}

		public void ClearOptions() {
			options.Clear();
			m_Value = 0;
		}

		public void AddOptions(List<string> options) {
			foreach (string option in options)
				this.options.Add(new OptionData(option));
		}
	}

	public class Button : Component {
		public class ButtonClickedEvent : UnityEvent {
		}

		public ButtonClickedEvent onClick = new ButtonClickedEvent();
	}
}
