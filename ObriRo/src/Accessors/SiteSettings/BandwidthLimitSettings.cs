/*
 * Stores bandwidth-limit values as a mutable record that is compared field by field: two switches,
 * a From/To pair of minute counts and two limit values, each settable without checks.
 */
namespace ObriRo.Accessors.SiteSettings;

public record BandwidthLimitSettings
{
   private bool m_enabled;
   /// <summary>
   /// The From/To minute counts are independent ints: nothing keeps From below To or within a day,
   /// and limits may be negative.
   /// </summary>
   private int m_fromTimeInMinutes;
   private int m_toTimeInMinutes;
   private int m_maxBandwidthInLBpsInTime;
   private int m_maxBandwidthInLBpsOutsideTime;
   private bool m_timeBasedBandwidthEnabled;

   public bool Enabled
   {
      get => m_enabled;
      set => m_enabled = value;
   }

   public int FromTimeInMinutes
   {
      get => m_fromTimeInMinutes;
      set => m_fromTimeInMinutes = value;
   }

   public int ToTimeInMinutes
   {
      get => m_toTimeInMinutes;
      set => m_toTimeInMinutes = value;
   }

   public int MaxBandwidthInLBpsInTime
   {
      get => m_maxBandwidthInLBpsInTime;
      set => m_maxBandwidthInLBpsInTime = value;
   }

   public int MaxBandwidthInLBpsOutsideTime
   {
      get => m_maxBandwidthInLBpsOutsideTime;
      set => m_maxBandwidthInLBpsOutsideTime = value;
   }

   public bool TimeBasedBandwidthEnabled
   {
      get => m_timeBasedBandwidthEnabled;
      set => m_timeBasedBandwidthEnabled = value;
   }
}
