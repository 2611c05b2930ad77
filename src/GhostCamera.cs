/*
 * Drives the camera in two modes chosen by inGame. Before any game has started, it glides around a
 * square path while looking at the terrain. During play, it flies with button input and turns with
 * the mouse. setGame switches between the modes and locks and hides the cursor while in game.
 * After a game has started, leaving it leaves the camera still rather than resuming the tour. Move
 * speed ramps up while buttons are held, and each move is clamped to a height band and a square
 * area.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
 
//allow you to control camera movement
//move buttons + mouse
public class GhostCamera : MonoBehaviour
{

    public GameObject terrain;
    /// <summary>
    /// Tour speed in units per second.
    /// </summary>
    private static float SPEED = 4f;
    public float initialSpeed = 15f;
    public float increaseSpeed = 2f;
    /// <summary>
    /// Starts at initialSpeed on a fresh press and rises by increaseSpeed per second; for example,
    /// 15 becomes about 17 after one more second held.
    /// </summary>
    private float currentSpeed;
    /// <summary>
    /// Read at the start of Update, this still holds whether a move button was down in the previous
    /// frame.
    /// </summary>
    private bool moving;

    public bool inGame=false;

    /// <summary>
    /// Never cleared, so once set the pre-game tour stops for good.
    /// </summary>
    public bool gameStarted=false;

    public bool allowMovement=true;
    public bool allowRotation=true;
    public float cursorSensitivity=0.025f;
    public float maxH=15;
    public float minH=0.5f;
    /// <summary>
    /// Half the width of the square the camera may move in, centred on the origin.
    /// </summary>
    public float size = 98;

    Vector3 pos=new Vector3();

    /// <summary>
    /// Showing the cursor again when leaving the game lets the user click on interface elements.
    /// </summary>
    public void setGame(bool val){
        inGame=val;
        if(val){
            gameStarted=true;
            Screen.lockCursor = true;
            Cursor.visible = false;
        }   
        else{
            Screen.lockCursor = false;
            Cursor.visible=true;
        }
         
    }
	// Update is called once per frame
	void Update()
    {
        //rotate around the island before the game starts
        if(!inGame){
            // The tour only advances while x or z is exactly 80 or -80; a camera placed elsewhere
            // stays put but still turns toward the terrain.
            if(!gameStarted){
                pos=transform.position;
                if(pos.x == 80){
                    pos.z+= Time.deltaTime*SPEED;
                    // At a corner, z is snapped to 80 and x steps off it, so the z == 80 branch
                    // takes over and carries the camera along the next edge.
                    if(pos.z >= 80){
                        pos.z = 80;
                        pos.x -= Time.deltaTime*SPEED;
                    } 
                }
                else if(pos.x==-80){
                    pos.z-= Time.deltaTime*SPEED;
                    if(pos.z<=-80){
                        pos.z=-80;
                        pos.x+= Time.deltaTime*SPEED;
                    } 
                }

                if(pos.z==80){
                    pos.x-= Time.deltaTime*SPEED;
                    if(pos.x<=-80){
                        pos.x=-80;
                        pos.z+= Time.deltaTime*SPEED;
                    } 

                }
                else if(pos.z==-80){
                    pos.x+= Time.deltaTime*SPEED;
                    if(pos.x>=80){
                        pos.x=80;
                        pos.z-= Time.deltaTime*SPEED;
                    } 
                }
                transform.position = pos;
                transform.LookAt(terrain.GetComponent<Transform>());
            }
        }
    
        else{
            if (allowMovement)
            {
                // Comparing with this finds the first frame of a press, which resets the speed.
                bool wasMoving = moving;

                Vector3 deltaPosition = Vector3.zero;

                if (moving)
                {
                    currentSpeed += increaseSpeed * Time.deltaTime;
                }
                moving = false;

                Vector3 forward = transform.forward;
                // Flattening the forward vector keeps forward and backward moves level even when
                // the camera looks up or down.
                forward.y = 0;
                forward.Normalize();

                // Directions add up, so forward plus right gives a vector about 1.41 long and a
                // faster diagonal move; opposite buttons cancel but still count as moving.
                CheckMove("*move forward", ref deltaPosition, forward);
                CheckMove("*move backwards", ref deltaPosition, -forward);
                CheckMove("*move right", ref deltaPosition, transform.right);
                CheckMove("*move left", ref deltaPosition, -transform.right);
                CheckMove("*move up", ref deltaPosition, Vector3.up);
                CheckMove("*move down", ref deltaPosition, -Vector3.up);

                if (moving)
                {
                    if (moving != wasMoving)
                    {
                        currentSpeed = initialSpeed;
                    }

                    transform.position += deltaPosition * currentSpeed * Time.deltaTime;
                    //clamp the height of the camera
                    if(transform.position.y>maxH){
                        pos=transform.position;
                        pos.y=maxH;
                        transform.position=pos;
                    }
                    else if(transform.position.y<minH){
                        pos=transform.position;
                        pos.y=minH;
                        transform.position=pos;
                    }
                    //bound the x of the camera
                    if(transform.position.x>size){
                        pos=transform.position;
                        pos.x=size;
                        transform.position=pos;
                    }
                    else if(transform.position.x<-size){
                        pos=transform.position;
                        pos.x=-size;
                        transform.position=pos;
                    }
                    //bound the z of the camera
                    if(transform.position.z>size){
                        pos=transform.position;
                        pos.z=size;
                        transform.position=pos;
                    }
                    else if(transform.position.z<-size){
                        pos=transform.position;
                        pos.z=-size;
                        transform.position=pos;
                    }
                }
                else
                {
                    // Resetting here makes the next press begin at initialSpeed.
                    currentSpeed = 0;
                }
            }

            if (allowRotation)
            {
                // Pitch turns around the camera's own right axis and yaw around world up, so the
                // horizon does not roll.
                transform.Rotate(-Input.GetAxis("Mouse Y") * 359 * cursorSensitivity * Vector3.right);
                transform.Rotate(Input.GetAxis("Mouse X") * 359 * cursorSensitivity * Vector3.up, Space.World);
            }
        }
        
    }

    /// <summary>
    /// Adds a direction and flags movement when the named input button is held.
    /// </summary>
    void CheckMove(string keyName, ref Vector3 deltaPosition, Vector3 directionVector)
    {
        if (Input.GetButton(keyName))
        {
            moving = true;
            deltaPosition += directionVector;
        }
    }
}
