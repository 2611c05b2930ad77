// Plain stand-in for two asset packages the game uses: TextMesh Pro (namespace TMPro) and
// Volumetric Lines (namespace VolumetricLines). They keep the text and colours they are given;
// nothing is drawn.
using UnityEngine;

namespace TMPro {

	public class TextMeshProUGUI : Component {
		public string text = "";
		public Color color = Color.white;
	}
}

namespace VolumetricLines {

	public class VolumetricLineBehavior : Component {
		public Color LineColor;
	}
}
