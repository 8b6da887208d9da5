using System;

namespace LanleLia.Squid.NoisePen.Settings
{
    /// <summary>
    /// Overall results for one integrator; time values are TimeSpan offsets, not absolute times.
    /// </summary>
    public struct IntegratorOverallData
   {
      public float SplMax;                         /* SPLMAX computed on final level                   */
      public TimeSpan SplMaxTimeOffset;              /* SPLMAX time offset of the integ. measurement     */
      public float SplMin;                         /* SPLMIN computed on final level                   */
      public TimeSpan UltDuration;                   /* ULT duration of the integ. measurement           */
      public float Lavg;                           /* LAVG computed on final level                     */
   }
}
