/*
 * Formats sizes as gibibytes rounded to one decimal; for example, 1,610,612,736 bytes and
 * 1,572,864 KiB both give "1.5 GiB", with the current culture's decimal separator.
 */
namespace LensControlService.Utilities {

    public static class Units {

        public static string KibibytesToHumanReadableGibibytes(double kibibytes) {

            var coveredAmount = Math.Round(kibibytes / (1024 * 1024), 1);

            return $"{coveredAmount} GiB";
        }

        public static string BytesToHumanReadableGibibytes(double bytes) {

            var coveredAmount = Math.Round(bytes / (1024 * 1024 * 1024), 1);

            return $"{coveredAmount} GiB";
        }
    }
}
