/*
 * Builds one drivable vehicle from a prefab and runs its per-frame driving, sound, idle-sleep and
 * crush-damage logic on the client. The constructor collects wheel pairs, seats, damage points and
 * body parts from the instantiated object. Reset must run before use to assign Id and health.
 * After that, the owner sets `controls` (often through LoadFromInt) and calls Update each frame.
 * Update turns the controls into ramped steering, motor and brake values and writes them to every
 * wheel pair's colliders; the driver is whoever sits in seat 1.
 */
using System;
using System.Collections.Generic;
using Client.MonoBehaviours;
using UnityEngine;


namespace Client.Game.Vehicle {
    internal class Vehicle {
        /// <summary>
        /// Torque limits and ramp rates are applied per wheel; Acceleration and Deceleration are
        /// torque change per second, and the steering values are degrees and degrees per second.
        /// </summary>
        private const float MaxMotorTorque = 1600;
        private const float MaxBrakeTorque = 320000;
        private const float Acceleration = 1000;
        private const float Deceleration = 12000;
        private const float MaxSteerAngle = 45;
        private const float SteerSpeed = 155;

        private readonly VehicleWheelPair[] wheelPairs;
        private readonly VehicleBodyCreator[] bodies;

        private readonly VehicleManager vehicleManager;
        internal readonly GameObject gameObject;
        internal readonly Rigidbody rigidBody;
        internal readonly Transform center;
        internal readonly Transform[] damagePoints;
        internal readonly GameObject headlights;
        private readonly Seat[] seats;

        private readonly AudioSource engineAudioSource;
        private readonly AudioSource enterAudioSource;
        private readonly AudioSource exitAudioSource;
        private readonly AudioSource collisionAudioSource;
        
        /// <summary>
        /// When false the rigidbody is kinematic, so the vehicle is not simulated here. Update's
        /// idle logic also writes isKinematic directly without touching this field.
        /// </summary>
        private bool isEnabledLocalSimulation = true;
        /// <summary>
        /// False while the vehicle is asleep: its wheel colliders are disabled and VisualizeWheel
        /// does nothing.
        /// </summary>
        private bool collisionEnabled = true;

        internal int health;
        
        internal int Id { get; private set; }
        public int MaxHealth { get; private set; }

        /// <summary>
        /// Seat 1 is stored at index 0 and is the driver's seat; an avatarId of 0 means nobody is
        /// driving.
        /// </summary>
        internal int DriverId => seats[0].avatarId;

        internal bool Destroyed => health <= 0;

        internal bool IsEnabledLocalSimulation {
            set {
                if (isEnabledLocalSimulation == value)
                    return;
                isEnabledLocalSimulation = value;
                rigidBody.isKinematic = !isEnabledLocalSimulation;
            }
        }

        /// <summary>
        /// throttle and steer are expected in -1..1, matching what LoadFromInt produces.
        /// </summary>
        internal Controls controls;
        /// <summary>
        /// Current motor torque and steer angle, ramped toward the controls each Update rather than
        /// set directly.
        /// </summary>
        internal float motor;
        internal float steering;

        private float botCrushTimer;
        private int lastDriverId;

        private float inactiveTime;


        internal Vehicle(VehicleManager vehicleManager) {
            this.vehicleManager = vehicleManager;
            var prefab = Resources.Load<GameObject>("Prefabs/Vehicles/Suv");
            gameObject = UnityEngine.Object.Instantiate(prefab);

            engineAudioSource = gameObject.transform.Find<AudioSource>("EngineSound");
            enterAudioSource = gameObject.transform.Find<AudioSource>("EnterSound");
            exitAudioSource = gameObject.transform.Find<AudioSource>("ExitSound");
            collisionAudioSource = gameObject.transform.Find<AudioSource>("CollisionSound");

            rigidBody = gameObject.GetComponent<Rigidbody>();
            // Transform.Find only searches direct children, so this localPosition is in the root's
            // local space, which is what centerOfMass expects.
            rigidBody.centerOfMass = gameObject.transform.Find("CenterOfMass").localPosition;
            center = gameObject.transform.Find("Center");

            var damagePoints = gameObject.transform.Find("DamagePoints");
            this.damagePoints = new Transform[damagePoints.childCount];
            for (var i = 0; i < this.damagePoints.Length; i++) {
                this.damagePoints[i] = damagePoints.GetChild(i);
            }

            wheelPairs = gameObject.GetComponents<VehicleWheelPair>();

            //seats
            var seats = new List<Seat>();
            // Seats are numbered from 1 and must be consecutive: the search stops at the first
            // missing SeatN. A missing ExitN leaves exitTransform null.
            var seatId = 1;
            Transform seat;
            while ((seat = gameObject.transform.Find($"Seat{seatId}")) != null) {
                seats.Add(new Seat(seatId, seat, gameObject.transform.Find($"Exit{seatId}")));
                seatId++;
            }

            this.seats = seats.ToArray();

            bodies = gameObject.GetComponentsInChildren<VehicleBodyCreator>();
            foreach (var body in bodies) {
                body.Init();
            }

            gameObject.GetComponent<CollisionDetector>().onCollision = OnCollision;

            headlights = gameObject.transform.Find("Light").gameObject;
            headlights.SetActive(false);
        }

        private void OnCollision(Collision collision) {
            var magnitude = collision.relativeVelocity.magnitude;
            // Impacts with relative speed under 2 units per second are ignored; stronger ones play
            // a sound, cut motor torque so it ramps up again, and are reported to the manager.
            if (magnitude < 2f)
                return;

            collisionAudioSource.Play();
            motor = 0;
            vehicleManager.InvokeCollisionEvent(this, magnitude);
        }

        internal void SetActive(bool active) {
            // The early return keeps body parts from being toggled again when the state is
            // unchanged.
            if (gameObject.activeSelf == active)
                return;
            gameObject.SetActive(active);
            foreach (var body in bodies) {
                body.SetActive(active);
            }
        }

        internal void Reset(int id, Vector3 position, Quaternion rotation, int healthOnSpawn) {
            Id = id;
            gameObject.name = $"Vehicle ID: {id}";
            health = healthOnSpawn;
            // Whatever health the vehicle spawns with becomes its maximum.
            MaxHealth = health;
            gameObject.transform.SetPositionAndRotation(position, rotation);
            controls.throttle = 0;
            controls.steer = 0;
            controls.brake = false;
            headlights.SetActive(false);
            SetActive(true);
        }

        private void VisualizeWheel(VehicleWheelPair wheelPair) {
            // Skipped while asleep because the disabled wheel colliders would not give a current
            // pose.
            if (!collisionEnabled)
                return;

            Quaternion rot;
            Vector3 pos;

            wheelPair.leftWheel.GetWorldPose(out pos, out rot);
            wheelPair.leftWheelMesh.transform.position = pos;
            wheelPair.leftWheelMesh.transform.rotation = rot;

            wheelPair.rightWheel.GetWorldPose(out pos, out rot);
            wheelPair.rightWheelMesh.transform.position = pos;
            wheelPair.rightWheelMesh.transform.rotation = rot;
        }

        internal void Update() {
            var driverId = GetSeat(1).avatarId;
            // With no driver, the controls are forced to full brake and no input.
            if (driverId == 0) {
                controls.throttle = 0;
                controls.steer = 0;
                controls.brake = true;
            }

            float sqrSpeed;
            // Both variables hold the squared speed, so 0.01 here means 0.1 units per second.
            var speed = sqrSpeed = rigidBody.velocity.sqrMagnitude;
            if (driverId == 0 && speed < 0.01f)
            {
                inactiveTime += Time.deltaTime;
                // After more than 2 seconds of accumulated idle time, the vehicle sleeps. The
                // early return happens only on that frame; later idle frames fall through because
                // collisionEnabled is already false.
                if (collisionEnabled && inactiveTime > 2) {
                    collisionEnabled = false;
                    rigidBody.isKinematic = true;
                    foreach (var wheelPair in wheelPairs) {
                        wheelPair.leftWheel.enabled = false;
                        wheelPair.rightWheel.enabled = false;
                    }
                    return;
                }
            }
            else {
                // Any driver or any movement resets the idle timer and wakes the physics and
                // wheels.
                inactiveTime = 0;
                if (!collisionEnabled) {
                    collisionEnabled = true;
                    rigidBody.isKinematic = false;
                    foreach (var wheelPair in wheelPairs){
                        wheelPair.leftWheel.enabled = true;
                        wheelPair.rightWheel.enabled = true;
                    }
                }
            }

            // 0.09 is 0.3 units per second squared. Pitch maps squared speed over 144 to 0.1..1,
            // and Mathf.Lerp clamps the factor. For example, speed 6 gives 36/144 = 0.25, so the
            // pitch is 0.325.
            if (driverId == 0 && sqrSpeed < 0.09f) {
                engineAudioSource.Stop();
            }
            else {
                if (!engineAudioSource.isPlaying)
                    engineAudioSource.Play();
                engineAudioSource.pitch =
                    Mathf.Lerp(
                        0.1f,
                        1f,
                        sqrSpeed / (12f * 12f));
            }

            // A change of driver plays the enter sound, even a direct swap between two avatars;
            // only a change to no driver plays the exit sound.
            if (lastDriverId != driverId) {
                if (driverId == 0)
                    exitAudioSource.Play();
                else
                    enterAudioSource.Play();
            }
            lastDriverId = driverId;


            // Crush damage and the local-simulation flag are handled only when the local avatar
            // drives or the mode isn't Battle. This code only sets the flag to true.
            if (vehicleManager.gameManager.AvatarManager.LocalAvatarId == driverId ||
                vehicleManager.gameManager.gameMode != GameManager.GameMode.Battle) {
                IsEnabledLocalSimulation = true;

                botCrushTimer += Time.deltaTime;
                // The timer is reduced by the interval rather than reset, so leftover time carries
                // into the next tick.
                if (botCrushTimer > Settings.Instance.vehicleSettings.crushInterval) {
                    botCrushTimer -= Settings.Instance.vehicleSettings.crushInterval;
                    if (sqrSpeed > Settings.Instance.vehicleSettings.crushMinSpeedSq)
                    {
                        for (var i = 0; i < damagePoints.Length; i++) {
                            // Damage is squared speed times crushDamageFactor, truncated. For
                            // example, speed 10 gives sqrSpeed 100, and with a factor of 0.5 each
                            // point deals 50.
                            vehicleManager.gameManager.RequestExplosion(driverId, -3,
                                damagePoints[i].position, Settings.Instance.vehicleSettings.crushRadius,
                                (int) (sqrSpeed * Settings.Instance.vehicleSettings.crushDamageFactor),
                                0, false);
                        }
                        vehicleManager.gameManager.BotManager.ExplodeBots(driverId, center.position,
                            Settings.Instance.vehicleSettings.crushRadius,
                            (int) (sqrSpeed * Settings.Instance.vehicleSettings.crushDamageFactor),
                            Buffs.BuffType.None, 0f, 0f, 0, 0f);
                    }
                }
            }

            // This is the cosine between the travel direction and the nose, in -1..1, not a speed;
            // a zero velocity normalizes to zero.
            var forwardSpeed = Vector3.Dot(rigidBody.velocity.normalized, gameObject.transform.forward);

            float brakeTorque;
            // Full brake applies when brake is held or when the throttle opposes the motion above
            // 0.4 units per second. For example, rolling forward (1) with throttle -1 gives a
            // product below 0.
            if (controls.brake || (forwardSpeed * controls.throttle < 0 && sqrSpeed > 0.4f * 0.4f))
                brakeTorque = MaxBrakeTorque;
            else
                brakeTorque = 0;

            if (controls.steer > 0) {
                // The steering rate drops with speed: 1 - sqrSpeed/144, clamped to 0.35..1. At
                // speed 6 it is 0.75, or about 116 degrees per second. At about 9.7 units per
                // second and above it stays at 0.35.
                var coeff = 1 - sqrSpeed / (12 * 12);
                if (coeff < 0.35f)
                    coeff = 0.35f;
                if (coeff > 1f)
                    coeff = 1f;
                // Steering toward the opposite side first snaps the angle to center instead of
                // sweeping through it.
                if (steering < 0)
                    steering = 0;
                steering += SteerSpeed * coeff * Time.deltaTime;
                if (steering > MaxSteerAngle)
                    steering = MaxSteerAngle;
            } else if (controls.steer < 0) {
                var coeff = 1 - sqrSpeed / (12 * 12);
                if (coeff < 0.35f)
                    coeff = 0.35f;
                if (coeff > 1f)
                    coeff = 1f;
                if (steering > 0)
                    steering = 0;
                steering -= SteerSpeed * coeff * Time.deltaTime;
                if (steering < -MaxSteerAngle)
                    steering = -MaxSteerAngle;
            } else if (steering > 0) {
                // With no steer input, the wheels return to center at the full SteerSpeed, with no
                // speed scaling.
                steering -= SteerSpeed * Time.deltaTime;
                if (steering < 0)
                    steering = 0;
            } else if (steering < 0) {
                steering += SteerSpeed * Time.deltaTime;
                if (steering > 0)
                    steering = 0;
            }

            if (controls.throttle > 0) {
                var coeff = 1f;
                // Below 60% of max torque the ramp is five times faster. From 0 it climbs at 5000
                // per second to 960 (0.192 s), then at 1000 per second to 1600 (another 0.64 s).
                if ((motor / MaxMotorTorque) < 0.6f) //weird acceleration fix:
                    coeff *= 5f;

                if (brakeTorque == 0) {
                    motor += Acceleration * coeff * Time.deltaTime;
                    if (motor > MaxMotorTorque)
                        motor = MaxMotorTorque;
                } else {
                    // Throttle while braking zeroes the motor, so driving resumes from no torque.
                    motor = 0;
                }
            } else if (controls.throttle < 0) {
                var coeff = 1f;
                // While the motor torque is still positive this ratio is negative, so reversing
                // out of forward torque also uses the fast ramp.
                if ((motor / -MaxMotorTorque) < 0.6f) //weird acceleration fix:
                    coeff *= 5f;

                if (brakeTorque == 0) {
                    motor -= Acceleration * coeff * Time.deltaTime;
                    if (motor < -MaxMotorTorque)
                        motor = -MaxMotorTorque;
                } else {
                    motor = 0;
                }
            } else if (motor > 0) {
                // Coasting drains torque at 12000 per second, so 1600 reaches 0 in about 0.13 s.
                motor -= Deceleration * Time.deltaTime;
                if (motor < 0)
                    motor = 0;
            } else if (motor < 0) {
                motor += Deceleration * Time.deltaTime;
                if (motor > 0)
                    motor = 0;
            }


            foreach (var wheelPair in wheelPairs) {
                if (wheelPair.steering)
                    wheelPair.leftWheel.steerAngle = wheelPair.rightWheel.steerAngle = steering;
                // While braking, motorTorque is not written, so the colliders keep the last value
                // they were given.
                if (brakeTorque == 0 && wheelPair.motor) {
                    wheelPair.leftWheel.motorTorque = motor;
                    wheelPair.rightWheel.motorTorque = motor;
                }

                wheelPair.leftWheel.brakeTorque = brakeTorque;
                wheelPair.rightWheel.brakeTorque = brakeTorque;

                VisualizeWheel(wheelPair);
            }
        }

        internal void Destroy() {
            // Zero health makes Destroyed true. Every occupant is sent out through its avatar, but
            // the game object is not deactivated here.
            health = 0;
            foreach (var seat in seats) {
                if (seat.avatarId != 0) {
                    vehicleManager.gameManager.AvatarManager.GetAvatar(seat.avatarId).LeaveFromVehicle();
                }
            }

            vehicleManager.gameManager.GameAudioManager.PlayVehicleExplosion(gameObject.transform.position);
        }

        internal Seat GetSeat(int seatId) {
            // Seat ids are 1-based; an id outside 1..seat count throws IndexOutOfRangeException.
            return seats[seatId - 1];
        }

        internal Seat TryGetEmptySeat() {
            // Seats are checked in order, so the driver's seat is returned first if it is free;
            // null means every seat is taken.
            for (var i = 0; i < seats.Length; i++) {
                var seat = seats[i];
                if (seat.avatarId == 0) {
                    return seat;
                }
            }

            return null;
        }


        /// <summary>
        /// Packs the inputs into one int: bits 0-1 hold throttle+1, bits 2-3 hold steer+1, and bit
        /// 4 holds brake. For example, throttle 1, steer -1 and no brake pack to 2, and
        /// LoadFromInt(2) restores throttle 1 and steer -1.
        /// </summary>
        internal struct Controls {
            internal int throttle;
            internal int steer;
            internal bool brake;

            internal void LoadFromInt(int controls) {
                throttle = (controls & 3) - 1;
                steer = ((controls >> 2) & 3) - 1;
                brake = ((controls >> 4) & 1) == 1;
            }

            internal int SaveToInt() {
                return (throttle + 1) | ((steer + 1) << 2) | ((brake ? 1 : 0) << 4);
            }
        }


        internal class Seat {
            internal readonly int id;
            internal readonly Transform transform;
            internal readonly Transform exitTransform;
            /// <summary>
            /// 0 marks an empty seat; the vehicle and seat-search code treat any other value as an
            /// avatar id.
            /// </summary>
            internal int avatarId;

            internal Seat(int id, Transform transform, Transform exitTransform) {
                this.id = id;
                this.transform = transform;
                this.exitTransform = exitTransform;
            }
        }
    }
}
