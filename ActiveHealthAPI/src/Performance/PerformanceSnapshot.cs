/*
 * Holds one sample of process and system metrics and renders it as one semicolon-separated CSV
 * row. The fields are written in the header's column order, which differs from their declaration
 * order for network in and out.
 */
using System;
using System.Globalization;

namespace IXVEVO.ActiveHealth.API.Performance
{
    public class PerformanceSnapshot
    {
        public DateTime DateTime { get; set; }
        public double CpuLoad { get; set; }
        public double MemInUse { get; set; }
        public double IORead { get; set; }
        public double IOWrite { get; set; }
        public double SystemCpuLoad { get; set; }
        public double SystemRamInUse { get; set; }
        public double SystemDiskRead { get; set; }
        public double SystemDiskWrite { get; set; }
        public double SystemGpuLoad { get; set; }
        public double SystemGRamInUse { get; set; }
        public double SystemNetworkOut { get; set; }
        public double SystemNetworkIn { get; set; }

        public string ToCsvString(int gRamSize = 0)
        {
            // A fixed en-US number format makes the decimal separator a dot on any machine, so it
            // cannot collide with the ';' field separator.
            CultureInfo cultureUsa = new CultureInfo("en-US", false);
            NumberFormatInfo formatUsa = cultureUsa.NumberFormat;

            // With a positive gRamSize, SystemGRamInUse is treated as a percentage and converted
            // to MB: 50 with 2048 gives 1024. With the default 0, the stored value is written as
            // is, which is how PerformanceMonitor calls it, since it already stores MB.
            double systemGRamInUse = gRamSize > 0 ? gRamSize * SystemGRamInUse / 100 : SystemGRamInUse;

            // Every number is fixed to two decimals, so 3.14159 becomes "3.14".
            return DateTime.ToString("yyyy-MM-dd HH:mm:ss")
                + ";" + CpuLoad.ToString("F2", formatUsa)
                + ";" + MemInUse.ToString("F2", formatUsa)
                + ";" + IORead.ToString("F2", formatUsa)
                + ";" + IOWrite.ToString("F2", formatUsa)
                + ";" + SystemCpuLoad.ToString("F2", formatUsa)
                + ";" + SystemRamInUse.ToString("F2", formatUsa)
                + ";" + SystemDiskRead.ToString("F2", formatUsa)
                + ";" + SystemDiskWrite.ToString("F2", formatUsa)
                + ";" + SystemGpuLoad.ToString("F2", formatUsa)
                + ";" + systemGRamInUse.ToString("F2", formatUsa)
                + ";" + SystemNetworkIn.ToString("F2", formatUsa)
                + ";" + SystemNetworkOut.ToString("F2", formatUsa);
        }
    }
}
