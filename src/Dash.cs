/*
 * Moves the player along a flat direction for a set time, with direction, speed and time left kept
 * in static fields shared by Start and Step. Start arms the dash; Step advances it by
 * fixedDeltaTime and must be called each physics tick until it ends.
 */
using UnityEngine;

namespace ValheimReforged
{
    // Short controlled burst in a direction.
    public static class Dash
    {
        private static Vector3 dir;
        private static float speed;
        private static float left;

        public static void Start(Player p, Vector3 direction, float distance, float duration)
        {
            direction.y = 0f;
            dir = direction.normalized;
            // Example: 6 units over 0.3 s gives 20 units a second.
            speed = distance / duration;
            left = duration;
        }

        public static void Step(Player p)
        {
            if (left <= 0f)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            left -= dt;
            float step = speed * dt;

            // Stop at walls instead of launching through geometry.
            if (Physics.Raycast(p.transform.position + Vector3.up * 0.9f, dir, out RaycastHit hit, step + 0.5f))
            {
                left = 0f;
                return;
            }
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position += dir * step;
            }
            else
            {
                p.transform.position += dir * step;
            }
        }
    }
}
