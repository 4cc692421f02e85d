/*
 * Turns flags on the EnemyFreddy controller into Animator triggers and plays its sounds. Each
 * Update counts down a 3-second timer, but only while the controller is Idle and only on the
 * master client or in single player. When the timer runs out it calls IdleBreakerSet. The
 * idleBreakerTrigger and attackImpulse flags are then cleared as they are turned into triggers, so
 * each one fires once.
 */
using UnityEngine;

namespace FreddyEnemy.AI
{
    public class EnemyFreddyAnim : MonoBehaviour
    {
        public EnemyFreddy controller;
        public Animator animator;

        [Header("Sounds")]
        public Sound hurtSound;
        public Sound deathSound;

        private const float IdleBreakerInterval = 3f;
        private float _idleBreakerTimer = IdleBreakerInterval;

        private void Update()
        {
            // Idle breakers (master client only, sent to everyone)
            if (controller.CurrentState != EnemyFreddy.State.Idle)
            {
                // Leaving Idle refills the timer, so each idle spell waits a full 3 seconds before
                // its first breaker.
                _idleBreakerTimer = IdleBreakerInterval;
            }
            else if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                _idleBreakerTimer -= Time.deltaTime;
                if (_idleBreakerTimer <= 0f)
                {
                    _idleBreakerTimer = IdleBreakerInterval;
                    controller.IdleBreakerSet();
                }
            }

            if (controller.idleBreakerTrigger)
            {
                controller.idleBreakerTrigger = false;
                animator.SetTrigger("IdleBreaker");
            }

            if (controller.attackImpulse)
            {
                controller.attackImpulse = false;
                animator.SetTrigger("Attack");
            }
        }

        public void AnimateWalk(float speed)
        {
            animator.SetFloat("Speed", speed);
        }

        public void SetHaywire(bool haywire)
        {
            animator.SetBool("Haywire", haywire);
        }

        public void OnSpawn()
        {
            animator.SetTrigger("Spawn");
        }

        public void SfxHurt()
        {
            hurtSound.Play(controller.transform.position);
        }

        public void SfxDeath()
        {
            deathSound.Play(controller.transform.position);
        }
    }
}
