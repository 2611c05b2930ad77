using UnityEngine;

//This script needs to be attached to a character with an attached animator

[RequireComponent(typeof(Animator))]
public class IKControl : MonoBehaviour {

	protected Animator animator;
	public Transform handObj = null;			//Transform object we want our sprite's hand to reach out to

	void Start () 
	{
        animator = GetComponent<Animator>();
	}

	/// <summary>
	/// Unity calls this only for layers with IK Pass enabled. Only the position goal is set, so the
	/// hand keeps its animated rotation.
	/// </summary>
	void OnAnimatorIK()
	{
		if(animator)
		{
			// Check to see if the handObj transform has been assigned
			if(handObj != null)
			{
				// Set the left hand's IK position weight to max (1)
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 1);

                // Move the left hand towards the handObj's position
                animator.SetIKPosition(AvatarIKGoal.LeftHand, handObj.position);
			}
		}
	}
}
