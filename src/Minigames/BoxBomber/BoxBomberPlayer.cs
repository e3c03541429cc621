/*
 * Links each networked player to the nearest box and drives its animations. AssignBoxes gives
 * every player in the scene the closest Box. Explode releases the player's rigidbody to physics
 * and blows up that box. The server-only ResetBoxes clears the synced selected flag on all
 * players. Each frame the animator receives the speed and grounded state, and SetVictoryAnimation
 * plays one random clip from the list.
 */
using Mirror;
using UnityEngine;
using System;

namespace Multiplayer.Minigames.BoxBomber
{
    public class BoxBomberPlayer : NetworkBehaviour
    {

        private Rigidbody rb;

        string[] animationsToPlay = new string[] { "Taunt", "Chicken Dance", "Hip Hop Dancing", "Waving"};

        public Box playerBox { get; private set; }
        private bool isGrounded = false;

        /// <summary>
        /// Set by server code and synced by Mirror; GameHandler reads it on clients to decide
        /// whether the local player may pass the bomb.
        /// </summary>
        [SyncVar]
        public bool selected = false;

        void Start()
        {
            rb = GetComponent<Rigidbody>();
        }

        public void Explode()
        {
            rb.isKinematic = false;
            playerBox.Explode();
        }
        
        public static void AssignBoxes()
        {
            foreach (BoxBomberPlayer player in FindObjectsOfType<BoxBomberPlayer>())
            {
                player.assignBox();
            }
        }

        [Server]
        public static void ResetBoxes()
        {
            foreach (BoxBomberPlayer player in FindObjectsOfType<BoxBomberPlayer>())
            {
                player.selected = false;
            }
        }

        /// <summary>
        /// A linear nearest search. It needs at least one Box in the scene, because boxes[0] seeds
        /// the search. Ties keep the earlier box because the test is strict, so two boxes both 3
        /// units away leave the first one.
        /// </summary>
        private void assignBox()
        {

            Box[] boxes = FindObjectsOfType<Box>();
            Box closest = boxes[0];
            float distance = Vector3.Distance(transform.position, closest.transform.position);

            foreach (Box box in boxes)
            {
                float boxDist = Vector3.Distance(transform.position, box.transform.position);
                if (boxDist < distance)
                {
                    closest = box;
                    distance = boxDist;
                }
            }

            playerBox = closest;
        }

        void Update()
        {
            SetVelocityBool();
        }

        /// <summary>
        /// Any contact sets the flag and any exit clears it, because contacts are not counted.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            isGrounded = true;
        }

        private void OnCollisionExit(Collision collision)
        {
            isGrounded = false;
        }

        private void SetVelocityBool() {
            Animator animator = GetAnimator();
            if(animator == null) { return; }
            animator.SetFloat("Velocity", rb.velocity.magnitude);
            animator.SetBool("isGrounded", isGrounded);
        }

        public void SetVictoryAnimation() {
            Animator animator = GetAnimator();
            if(animator == null) { return; }
            animator.applyRootMotion = true;
            animator.Play(HelperFunction.RandomArrayElement(animationsToPlay));
        }

        Animator GetAnimator() {
            try
            {
                return GetComponentInChildren<Animator>();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
