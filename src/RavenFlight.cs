/*
 * Shows ravens as pure visuals: it copies a vanilla bird prefab once into two inert templates, one
 * flying and one perched, and spawns fresh copies that animate themselves. Launch plays a take-off
 * that spirals up from the sender and then cruises away along the heading until it shrinks out of
 * sight; Land flies a copy in from the sender's side on an eased arc and removes it on touchdown.
 * Each spawned bird positions itself in Update from its own age, so no other code has to drive it.
 * BirdPose keeps the copy's animator in the matching flying or landed state, because the bird's
 * own scripts are stripped.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RavenPost
{
    /// <summary>
    /// Purely cosmetic: a bird that takes off from the sender, circles, flies off into the
    /// distance, and fades away; or flies in and lands. Nothing here changes the
    /// delivery outcome.
    /// </summary>
    internal class RavenFlight : MonoBehaviour
    {
        private enum Mode { TakeOff, Land }

        public static void Prepare()
        {
            // Templates are built once and reused; later calls return at once.
            if (s_template)
            {
                return;
            }

            // Tried in order; the first name that resolves to a prefab is used.
            string[] candidates = { "Crow", "Raven", "Seagal" };
            GameObject source = null;
            foreach (string name in candidates)
            {
                source = PrefabManager.Instance.GetPrefab(name);
                if (source)
                {
                    Plugin.Log.LogInfo("Raven visual uses prefab '" + name + "'");
                    break;
                }
            }
            if (!source)
            {
                // Only the first failure is logged, because Template, PerchedTemplate and Spawn
                // all call Prepare again on every use.
                if (!s_warned)
                {
                    s_warned = true;
                    Plugin.Log.LogWarning("No bird prefab found; ravens will be invisible.");
                }
                return;
            }

            // A disabled parent keeps Awake() from running while we're still stripping the
            // gameplay components below.
            GameObject holder = new GameObject("RavenPost_Templates");
            // Children instantiated under an inactive parent stay inactive, so the copied bird's
            // Awake methods never run; DontDestroyOnLoad keeps the templates across scene loads.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            // Both templates come from the same source and differ only in which model is shown and
            // in the BirdPose flag.
            s_template = BuildTemplate(source, holder.transform, landed: false);
            s_perchedTemplate = BuildTemplate(source, holder.transform, landed: true);
        }

        public const float LandingSeconds = 6f;

        public const float TakeOffSeconds = 12f;
        private const float MinTakeOffSeconds = 3f;
        private const float CruiseSpeed = 5f;
        private const float MaxCruiseSpeed = 30f;
        private const float ClimbSpeed = 1.6f;
        private const float CircleSeconds = 3f;
        private const float FadeSeconds = 1.5f;
        private const float LandingDistance = 30f;
        private const float LandingHeight = 14f;

        private static GameObject s_template;
        private static GameObject s_perchedTemplate;
        private static bool s_warned;

        public static GameObject Template
        {
            get
            {
                // Builds the templates lazily, so a caller gets null only when no bird prefab
                // could be found.
                Prepare();
                return s_template;
            }
        }

        public static GameObject PerchedTemplate
        {
            get
            {
                Prepare();
                return s_perchedTemplate;
            }
        }

        /// <summary>
        /// Copies the bird prefab, shows only its flying or landed model, and strips its
        /// scripts and physics.
        /// </summary>
        private static GameObject BuildTemplate(GameObject source, Transform holder, bool landed)
        {
            GameObject instance = Object.Instantiate(source, holder);
            instance.name = landed ? "RavenPost_RavenPerched" : "RavenPost_Raven";
            RandomFlyingBird bird = instance.GetComponent<RandomFlyingBird>();
            // Models are switched only when the bird has separate flying and landed models;
            // otherwise its single model is kept. The fields are read here, before the loop below
            // destroys RandomFlyingBird itself.
            if (bird && !bird.m_singleModel && bird.m_flyingModel && bird.m_landedModel)
            {
                bird.m_flyingModel.SetActive(!landed);
                bird.m_landedModel.SetActive(landed);
            }

            // Every script, collider and rigidbody is removed, including the bird's own flying
            // behaviour, so the copy moves only where RavenFlight puts it and takes no part in
            // physics.
            foreach (MonoBehaviour script in instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.DestroyImmediate(script);
            }
            foreach (Collider col in instance.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(col);
            }
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
            // Added after the strip, because the loop above would otherwise have removed it too.
            instance.AddComponent<BirdPose>().Flying = !landed;
            return instance;
        }

        /// <summary>Instantiates the cached template (cheap) and adds the fly/land behaviour.</summary>
        private static RavenFlight Spawn(Vector3 position, Vector3 facing)
        {
            if (!s_template)
            {
                Prepare();
                if (!s_template)
                {
                    return null;
                }
            }

            // Flattened so the bird faces horizontally; a vertical or zero facing falls back to
            // world forward.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f)
            {
                facing = Vector3.forward;
            }
            GameObject instance = Object.Instantiate(s_template, position, Quaternion.LookRotation(facing.normalized));
            instance.SetActive(true);

            RavenFlight flight = instance.AddComponent<RavenFlight>();
            // Records the spawn scale so that FadeAndExpire can shrink from it.
            flight._baseScale = instance.transform.localScale;
            return flight;
        }

        /// <summary>Start a take-off. Returns the duration actually used.</summary>
        public static float Launch(Vector3 from, Vector3 to, float flightSeconds, float speedMultiplier)
        {
            // Examples: a 75 s flight gives 60 s, clamped to 12; a 5 s flight gives 4 s; a 2 s
            // flight gives 1.6 s, raised to 3.
            float duration = Mathf.Clamp(flightSeconds * 0.8f, MinTakeOffSeconds, TakeOffSeconds);
            Vector3 dir = to - from;
            dir.y = 0f;
            dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
            RavenFlight flight = Spawn(from, dir);
            if (!flight)
            {
                // Zero tells the caller that no bird was shown.
                return 0f;
            }
            flight._mode = Mode.TakeOff;
            flight._origin = from;
            flight._heading = dir;
            flight._duration = duration;
            // Circling takes at most 30% of the take-off, so a 4 s take-off circles for 1.2 s.
            flight._circleSeconds = Mathf.Min(CircleSeconds, duration * 0.3f);
            // A speed multiplier of 1 or less cruises at 5, and higher ones scale it up to a cap
            // of 30: a multiplier of 2 gives 10, 0.5 gives 5, and 8 gives 30.
            flight._cruiseSpeed = Mathf.Min(MaxCruiseSpeed, CruiseSpeed * Mathf.Max(1f, speedMultiplier));
            return duration;
        }

        /// <summary>Start an arrival at a perch, flying in from the direction of the sender.</summary>
        public static void Land(Vector3 perch, Vector3 senderPos, float seconds)
        {
            Vector3 toward = senderPos - perch;
            toward.y = 0f;
            // A zero sender position, as old inbox data leaves it, or a sender right above the
            // perch gets a random horizontal approach direction.
            if (senderPos == Vector3.zero || toward.sqrMagnitude < 0.01f)
            {
                toward = Random.insideUnitSphere;
                toward.y = 0f;
            }
            // Falls back to behind the perch if even the random direction is too short to
            // normalise.
            toward = toward.sqrMagnitude < 0.01f ? Vector3.back : toward.normalized;

            // The bird starts 30 m out toward the sender and 14 m up, and is spawned facing the
            // perch.
            Vector3 start = perch + toward * LandingDistance + Vector3.up * LandingHeight;
            RavenFlight flight = Spawn(start, -toward);
            if (!flight)
            {
                return;
            }
            flight._mode = Mode.Land;
            flight._origin = start;
            flight._target = perch;
            flight._heading = -toward;
            // At least one second, so the eased path never divides by zero.
            flight._duration = Mathf.Max(1f, seconds);
        }

        private Mode _mode;
        private Vector3 _origin;
        private Vector3 _target;
        private Vector3 _heading;
        private float _duration;
        /// <summary>
        /// Launch overwrites these two; landing birds never read them.
        /// </summary>
        private float _circleSeconds = CircleSeconds;
        private float _cruiseSpeed = CruiseSpeed;
        /// <summary>
        /// Seconds since spawn; every position is computed from it, so an uneven frame rate does
        /// not shift the path.
        /// </summary>
        private float _age;
        private Vector3 _baseScale;

        private void Update()
        {
            _age += Time.deltaTime;
            if (_mode == Mode.TakeOff)
            {
                UpdateTakeOff();
            }
            else
            {
                UpdateLanding();
            }
        }

        private void UpdateTakeOff()
        {
            Vector3 position;
            Vector3 travelDir;
            // During the circle the bird spirals once around its origin, with the radius growing
            // from 0.5 to 3 m while it climbs at 1.5 × ClimbSpeed = 2.4 m/s; at angle 0 the offset
            // points behind the heading.
            if (_age < _circleSeconds)
            {
                float t = _age / _circleSeconds; // 0..1, spiral expands outward as height gains
                float angle = t * Mathf.PI * 2f;
                float radius = Mathf.Lerp(0.5f, 3f, t);
                Vector3 radial = Quaternion.LookRotation(_heading) * new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle)) * radius;
                position = _origin + radial + Vector3.up * (_age * ClimbSpeed * 1.5f);
                // The travel direction is the circle's tangent, so the bird faces the way the
                // spiral moves.
                travelDir = Quaternion.LookRotation(_heading) * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            else
            {
                float t = _age - _circleSeconds;
                // Cruise continues exactly where the spiral ended: on its last frame the offset is
                // 3 m behind the heading at height circleSeconds × 2.4, which the first two terms
                // reproduce; from there the bird flies along the heading at cruise speed and
                // climbs at 1.6 m/s.
                position = _origin
                            + Quaternion.LookRotation(_heading) * new Vector3(0f, 0f, -3f) // start of cruise
                            + Vector3.up * (_circleSeconds * ClimbSpeed * 1.5f)
                            + _heading * (t * _cruiseSpeed)
                            + Vector3.up * (t * ClimbSpeed);
                travelDir = _heading;
            }
            transform.position = position;
            // Turns toward the travel direction at rate 6 per second instead of snapping, which
            // smooths the switch from spiral to cruise.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(travelDir), Time.deltaTime * 6f);

            // The take-off ends after _duration, the same value Launch returned.
            FadeAndExpire(_duration);
        }

        private void UpdateLanding()
        {
            float t = Mathf.Clamp01(_age / _duration);
            // Ease-out approach.
            float u = 1f - (1f - t) * (1f - t);
            // With u = 1 − (1 − t)², t = 0.5 gives u = 0.75, so three quarters of the distance is
            // covered in half the time and the bird slows near the perch.
            Vector3 position = Vector3.Lerp(_origin, _target, u);
            position.y += Mathf.Sin(t * Mathf.PI) * 2f; // gentle arc in the air, flat on the ground
            transform.position = position;
            transform.rotation = Quaternion.LookRotation(_heading);

            // The bird is removed the moment it reaches the perch; landing has no fade.
            if (_age >= _duration)
            {
                Destroy(gameObject);
            }
        }

        private void FadeAndExpire(float lifetime)
        {
            // left counts down to zero; below 1.5 s the scale shrinks linearly, so 0.75 s left
            // gives half size, and at zero the object is destroyed.
            float left = lifetime - _age;
            if (left <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            if (left < FadeSeconds)
            {
                transform.localScale = _baseScale * (left / FadeSeconds);
            }
        }
    }

    /// <summary>
    /// Keeps the bird's animator in a flying or landed pose.
    /// </summary>
    internal class BirdPose : MonoBehaviour
    {
        public bool Flying;

        private Animator _animator;
        private bool _hasFlying;
        private bool _hasFlapping;
        private static readonly int s_flyingHash = Animator.StringToHash("flying");
        private static readonly int s_flappingHash = Animator.StringToHash("flapping");

        private void Start()
        {
            _animator = GetComponentInChildren<Animator>();
            if (!_animator)
            {
                return;
            }
            // Records which of the two bool parameters the controller has, so Apply sets only
            // those; Unity logs a warning for SetBool on a parameter that does not exist.
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                _hasFlying |= p.nameHash == s_flyingHash;
                _hasFlapping |= p.nameHash == s_flappingHash;
            }
            Apply();
        }

        private void Update()
        {
            // Reapplied every frame, so the pose holds even if the animator's state is changed
            // after Start.
            Apply();
        }

        private void Apply()
        {
            // Skipped while the animator is missing or not active and enabled, as in a copy
            // sitting in an inactive hierarchy.
            if (!_animator || !_animator.isActiveAndEnabled)
            {
                return;
            }
            if (_hasFlying)
            {
                // Both parameters follow the same Flying flag.
                _animator.SetBool(s_flyingHash, Flying);
            }
            if (_hasFlapping)
            {
                _animator.SetBool(s_flappingHash, Flying);
            }
        }
    }
}
