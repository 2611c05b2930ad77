/*
 * Turns this object every frame to face the same way as the assigned camera.
 */
using UnityEngine;

public class FacingSprite : MonoBehaviour
{
	public Camera m_Camera;

	void Update()
	{
        transform.LookAt(transform.position + m_Camera.transform.rotation * Vector3.forward, m_Camera.transform.rotation * Vector3.up);
	}

}
