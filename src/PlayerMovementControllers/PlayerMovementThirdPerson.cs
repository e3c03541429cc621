/*
 * Drives the local player's third-person movement through a CharacterController and shares the
 * animation state it produces. For the local player only, Start sets up a Cinemachine FreeLook
 * camera aimed at a helper child object. Each frame, Update reads input relative to the camera's
 * yaw, applies gravity and a grace-period jump, then moves and turns the character. It also sends
 * input magnitude, grounded state, jump state and velocity both to server commands that set
 * SyncVars and to SyncVarPlayerAnimationState.
 */
using Cinemachine;
using Mirror;
using Multiplayer.Lobby;
using UnityEngine;

namespace Multiplayer.PlayerMovementControllers
{
    [RequireComponent(typeof(SyncVarPlayerAnimationState))]
    [RequireComponent(typeof(NetworkTransform))]
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(LobbyClient))]
    public class PlayerMovementThirdPerson : NetworkBehaviour
    {
        [Header("Movement")]
        public float maximumSpeed = 5;

        public int RotationSpeed = 650;
        public float JumpSpeed = 5;

        //Jump Badness Fix
        public float jumpButtonGracePeriod = 0.2f;
        /// <summary>
        /// These are nullable so that "no time stored" can be represented: Time.time minus null is
        /// null, and null &lt;= grace is false, so no grace window applies until a time is
        /// recorded.
        /// </summary>
        private float? lastGroundedTime;
        private float? jumpButtonPressedTime;
        /// <summary>
        /// The controller's step offset at start, which grounded frames restore after it is zeroed in the air.
        /// </summary>
        private float originalStepOffset;

        //gravity
        public float ySpeed = -0.5f;

        /// <summary>
        /// When true, Update calls FallingOff every frame to bring the player back from below y =
        /// -50.
        /// </summary>
        public bool checkFallingOff = true;

        [Header("Animation")]
        public bool SyncAnimation = true;
        public bool ServerSideAnimation;

        //Camera Control
        private CinemachineFreeLook cinemachineFreeLook;

        private Transform cameraTransform;

        //Network animator variables
        [Header("SyncVars")]
        [SyncVar]
        public float AnimatorInputMagnitude;

        //animator
        [SyncVar]
        public bool AnimatorIsJumping = false;

        /// <summary>
        /// Set on the server by updateAnimatorVelocity from the owner's per-frame velocity,
        /// vertical speed included.
        /// </summary>
        [SyncVar]
        public Vector3 AnimatorVelocity = Vector3.zero;

        //animator
        [SyncVar]
        public bool AnimatorIsGrounded = false;

        /// <summary>
        /// Cached in Start; the RequireComponent attributes ensure these components are present.
        /// </summary>
        private CharacterController characterController;
        private SyncVarPlayerAnimationState syncPlayerAnimation;
        private NetworkIdentity networkIdentity;

        private void Start()
        {
            characterController = gameObject.GetComponent<CharacterController>();
            originalStepOffset = characterController.stepOffset;
            syncPlayerAnimation = gameObject.GetComponent<SyncVarPlayerAnimationState>();

            if (isLocalPlayer == true)
            {
                // Only the local player sets up the camera; Update returns before using
                // cameraTransform on other instances, so it is never read while unset.
                cameraTransform = GameObject.FindGameObjectWithTag("MainCamera").transform;

                cinemachineFreeLook = FindObjectOfType<CinemachineFreeLook>();
                // A FreeLook rig is created when the scene has none.
                if (cinemachineFreeLook == null)
                {
                    GameObject camera = new GameObject("CinemachineFreeLook");
                    cinemachineFreeLook = camera.AddComponent<CinemachineFreeLook>();
                }

                // A child placed 1.2 units above the player's origin serves as both the follow
                // target and the look target.
                GameObject lookAtGameObject = new GameObject("Look At");
                lookAtGameObject.tag = "HelperObject";
                Transform lookAt = lookAtGameObject.transform;

                lookAt.parent = this.gameObject.transform;
                lookAt.localPosition = new Vector3(0, 1.2f, 0);
                cinemachineFreeLook.m_Follow = lookAt;
                cinemachineFreeLook.m_LookAt = lookAt;
            }
        }

        private void Update()
        {
            if (isLocalPlayer == false)
            {
                return;
            }

            float horizontal = Input.GetAxis("Horizontal"); // what is right / left
            float vertical = Input.GetAxis("Vertical"); // what is forward / backwards
            // While chat is open, the movement axes are zeroed so typing does not move the player;
            // gravity still applies.
            if (LobbyChat.chatOpen)
            {
                horizontal = 0; // what is right / left
                vertical = 0; // what is forward / backwards
            }

            Vector3 movementInput = new Vector3(horizontal, 0, vertical);
            // Clamped so that diagonal input cannot exceed 1: (1,0,1) has a magnitude of about
            // 1.41 and gives 1, which is speed 5 with maximumSpeed 5.
            float inputMagnitude = Mathf.Clamp01(movementInput.magnitude);

            bool isGrounded = characterController.isGrounded;
            // These commands and the SyncVarPlayerAnimationState calls are sent every frame, not
            // only when a value changes.
            updateAnimatorInputMagnitude(inputMagnitude);
            updateIsGrounded(isGrounded);

            syncPlayerAnimation.OnInputMagnitudeChange(inputMagnitude);
            syncPlayerAnimation.OnGroundChange(isGrounded);

            float speed = inputMagnitude * maximumSpeed;

            // Rotating the input by the camera's yaw makes forward mean away from the camera.
            // Normalizing afterwards keeps only the direction, because speed already holds the
            // analog amount: input (0,0,0.5) gives a unit direction and speed 2.5.
            movementInput = Quaternion.AngleAxis(cameraTransform.rotation.eulerAngles.y, Vector3.up) * movementInput;
            movementInput.Normalize();

            // Gravity builds up in ySpeed every frame until a grounded window resets it.
            ySpeed += Physics.gravity.y * Time.deltaTime;

            if (isGrounded == true)
            {
                lastGroundedTime = Time.time;
            }

            if (Input.GetButtonDown("Jump"))
            {
                jumpButtonPressedTime = Time.time;
            }

            // Grace check: with lastGroundedTime 10.0, grace 0.2 and Time.time 10.15, 0.15 <= 0.2,
            // so the player still counts as grounded just after leaving an edge.
            if (Time.time - lastGroundedTime <= jumpButtonGracePeriod)
            {
                characterController.stepOffset = originalStepOffset;
                // Replaces the accumulated fall speed with a slight downward push while grounded.
                ySpeed = -0.5f;

                // A jump pressed up to the grace period before landing still counts, because
                // jumpButtonPressedTime is kept until it is used.
                bool jump = Time.time - jumpButtonPressedTime <= jumpButtonGracePeriod;
                updateAnimatorIsJumping(jump);
                syncPlayerAnimation.OnJumpChange(jump);

                if (jump == true)
                {
                    ySpeed = JumpSpeed;
                    // Clearing both times stops one press or one grounded window from causing a
                    // second jump on later frames.
                    jumpButtonPressedTime = null;
                    lastGroundedTime = null;
                }
            }
            else
            {
                // The step offset is zero while airborne and restored inside the grounded window.
                characterController.stepOffset = 0;
            }

            Vector3 velocity = movementInput * speed;
            velocity.y += ySpeed;

            updateAnimatorVelocity(velocity);
            syncPlayerAnimation.OnVelocityChange(velocity);

            characterController.Move(velocity * Time.deltaTime);

            // With no input this is skipped, so the character keeps its last facing and
            // LookRotation never receives a zero vector.
            if (movementInput != Vector3.zero)
            {
                Quaternion toRotation = Quaternion.LookRotation(movementInput, Vector3.up);
                // Turns at most RotationSpeed degrees per second: 650 gives about 10.8 degrees per
                // frame at 60 fps.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, toRotation, RotationSpeed * Time.deltaTime);
            }

            if (checkFallingOff == true)
            {
                FallingOff();
            }
        }

        /// <summary>
        /// These commands run on the server and only set SyncVars, which Mirror then sends to the
        /// clients.
        /// </summary>
        [Command]
        private void updateIsGrounded(bool isGrounded)
        {
            AnimatorIsGrounded = isGrounded;
        }

        [Command]
        private void updateAnimatorInputMagnitude(float inputmagnitude)
        {
            AnimatorInputMagnitude = inputmagnitude;
        }

        [Command]
        private void updateAnimatorVelocity(Vector3 velocity)
        {
            AnimatorVelocity = velocity;
        }

        [Command]
        private void updateAnimatorIsJumping(bool isJumping)
        {
            AnimatorIsJumping = isJumping;
        }

        private void FallingOff()
        {
            if (transform.position.y < -50)
            {
                // The same fixed respawn point is used in every scene.
                gameObject.transform.position = new Vector3(0, 2, -20);
            }
        }
    }
}
