/*
 * Tracks a recoil angle that shots raise and per-frame updates lower at a fixed rate, kept between
 * zero and a configured maximum.
 */
using UnityEngine;

namespace Client.Game
{
   class RecoilController
   {
      internal float Recoil { get; private set; }

      private float recoilReturnSpeed;
      private float recoilMaxAngle;

      internal void AddRecoil(float recoil)
      {
         Recoil += recoil;
         // Until SetRecoilParams runs, the maximum is 0, so recoil stays 0.
         if (Recoil > recoilMaxAngle)
            Recoil = recoilMaxAngle;
      }

      internal void SetRecoilParams(float returnSpeed, float maxAngle)
      {
         recoilReturnSpeed = returnSpeed;
         recoilMaxAngle = maxAngle;
      }

      internal void Reset()
      {
         Recoil = 0f;
      }

      internal void Update()
      {
         // The decay rate is per second, scaled by frame time, and the clamp below keeps the value
         // from going under zero.
         Recoil -= recoilReturnSpeed * Time.deltaTime;
         Recoil = Mathf.Clamp(Recoil, 0f, recoilMaxAngle);
      }
   }
}
