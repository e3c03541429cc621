/*
 * Each On…Change call sends a Command only when the value differs from the local field, then
 * stores it locally so the owning client's Animator follows at once; Update copies the four fields
 * into the Animator every frame.
 */
using Mirror;
using UnityEngine;

namespace Multiplayer.PlayerMovementControllers
{
    /// <summary>
    /// The local player sends its animation state to the server, whose SyncVars carry it to the other
    /// players; every copy applies it to the character's Animator.
    /// </summary>
    public class SyncVarPlayerAnimationState : NetworkBehaviour
    {
        [SyncVar] public float inputMagnitude;
        [SyncVar] public bool isGrounded;
        [SyncVar] public bool isJumping;
        [SyncVar] public Vector3 velocity;

        public void OnInputMagnitudeChange(float value)
        {
            if (value != inputMagnitude) { SetInputMagnitude(value); }
            inputMagnitude = value;
        }

        public void OnGroundChange(bool value)
        {
            if (value != isGrounded) { SetGrounded(value); }
            isGrounded = value;
        }

        public void OnJumpChange(bool value)
        {
            if (value != isJumping) { SetJumping(value); }
            isJumping = value;
        }

        public void OnVelocityChange(Vector3 value)
        {
            // Vector3.Equals compares the components exactly, so any change in velocity, however
            // small, sends a Command.
            if (!value.Equals(velocity)) { SetVelocity(value); }
            velocity = value;
        }

        [Command] void SetInputMagnitude(float value) { inputMagnitude = value; }
        [Command] void SetGrounded(bool value) { isGrounded = value; }
        [Command] void SetJumping(bool value) { isJumping = value; }
        [Command] void SetVelocity(Vector3 value) { velocity = value; }

        void Update()
        {
            // The Animator is looked up again each frame, so one added under the character later
            // is picked up; without one nothing is set.
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null) { return; }
            animator.SetFloat("InputMagnitude", inputMagnitude);
            animator.SetBool("IsGrounded", isGrounded);
            animator.SetBool("IsJumping", isJumping);
            // The Animator gets only the speed: a velocity of (3, 0, 4) sets Velocity to 5.
            animator.SetFloat("Velocity", velocity.magnitude);
        }
    }
}
