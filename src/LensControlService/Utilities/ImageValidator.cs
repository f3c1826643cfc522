/*
 * Checks whether a stream holds a plausible image and returns an ImageValidationResult, with a
 * reason when it fails. SVG is chosen by file extension alone and sniffed as text; every other
 * file is judged by its leading bytes, whatever its extension. PNG and JPEG must also end with
 * their closing marker, so truncated files fail, while GIF, BMP, WebP and ICO pass on the header
 * alone. The stream must be seekable and readable, and its position is left wherever the last read
 * stopped.
 */
using System;
using System.IO;
using System.Text;

namespace LensControlService.Utilities
{
	public record ImageValidationResult(bool IsValid, string? FailureReason = null);

	public static class ImageValidator
	{
		/// <summary>
		/// Used only as the number of leading bytes read when sniffing an SVG file.
		/// </summary>
		public const int MinimumImageSize = 100;

		public static ImageValidationResult ValidateImageFormat(Stream stream, string filePath)
		{
			try
			{
#pragma warning disable S4790
				var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
				if (ext == ".svg")
				{
					return ValidateSvgFormat(stream) ? new ImageValidationResult(true) : new ImageValidationResult(false, "SVG file does not contain valid XML/SVG content");
				}

				// Rewinds so the header is read from the start, wherever the caller left the
				// stream.
				stream.Position = 0;
				byte[] header = new byte[12];
				int read = stream.Read(header, 0, header.Length);
				// Files shorter than four bytes are rejected before any header check, even though
				// the BMP check alone needs only two.
				if (read < 4)
				{
					return new ImageValidationResult(false, "File too small to have valid header");
				}

				if (IsPngHeader(header, read))
				{
					// Seeks to the end for the footer, so a correct header on a partially written
					// file still fails.
					if (!ValidatePngFooter(stream)) return new ImageValidationResult(false, "PNG file missing valid IEND footer (likely partial download)");
					return new ImageValidationResult(true);
				}
				if (IsJpegHeader(header, read))
				{
					if (!ValidateJpegFooter(stream)) return new ImageValidationResult(false, "JPEG file missing valid EOI marker (likely partial download)");
					return new ImageValidationResult(true);
				}
				// These formats get no footer check, so a truncated file with a correct header is
				// accepted.
				if (IsGifHeader(header, read)) return new ImageValidationResult(true);
				if (IsBmpHeader(header, read)) return new ImageValidationResult(true);
				if (IsWebPHeader(header, read)) return new ImageValidationResult(true);
				if (IsIcoHeader(header, read)) return new ImageValidationResult(true);

				return new ImageValidationResult(false, "Unrecognized image format");
#pragma warning restore S4790
			}
			catch (Exception ex)
			{
				// Any exception, for example from setting Position on a non-seekable stream,
				// becomes a failed result carrying its message instead of propagating.
				return new ImageValidationResult(false, $"Exception during validation: {ex.Message}");
			}
		}

		private static bool ValidateSvgFormat(Stream stream)
		{
			stream.Position = 0;
			byte[] buffer = new byte[MinimumImageSize];
			int read = stream.Read(buffer, 0, buffer.Length);

			// Skips a leading UTF-8 byte order mark so it doesn't hide the opening tag.
			int offset = 0;
			if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
			{
				offset = 3;
			}

			// Leading whitespace is ignored and only the start is checked, so an empty stream
			// gives false while any text beginning "<svg" passes.
			string text = Encoding.UTF8.GetString(buffer, offset, read - offset).TrimStart();
			return text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
				   text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase);
		}

		private static bool ValidatePngFooter(Stream stream)
		{
			// The end-chunk comparison needs the final 12 bytes, so shorter streams fail at once.
			if (stream.Length < 12) return false;
			// IEND: 00 00 00 00 49 45 4E 44 AE 42 60 82
			stream.Position = stream.Length - 12;
			byte[] footer = new byte[12];
			if (stream.Read(footer, 0, footer.Length) != 12) return false;

			return footer[0] == 0x00 && footer[1] == 0x00 && footer[2] == 0x00 && footer[3] == 0x00 &&
				   footer[4] == 0x49 && footer[5] == 0x45 && footer[6] == 0x4E && footer[7] == 0x44 &&
				   footer[8] == 0xAE && footer[9] == 0x42 && footer[10] == 0x60 && footer[11] == 0x82;
		}

		private static bool ValidateJpegFooter(Stream stream)
		{
			if (stream.Length < 2) return false;
			// FF D9
			stream.Position = stream.Length - 2;
			byte[] footer = new byte[2];
			if (stream.Read(footer, 0, footer.Length) != 2) return false;

			return footer[0] == 0xFF && footer[1] == 0xD9;
		}

		// Header check helpers
		private static bool IsPngHeader(byte[] header, int read) => read >= 8 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 && header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A;
		private static bool IsJpegHeader(byte[] header, int read) => read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;
		private static bool IsGifHeader(byte[] header, int read) => read >= 4 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38;
		private static bool IsBmpHeader(byte[] header, int read) => read >= 2 && header[0] == 0x42 && header[1] == 0x4D;
		/// <summary>
		/// Needs all 12 header bytes because it checks bytes 8 to 11 as well as the first four.
		/// </summary>
		private static bool IsWebPHeader(byte[] header, int read) => read >= 12 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 && header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50;
		private static bool IsIcoHeader(byte[] header, int read) => read >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01 && header[3] == 0x00;
	}
}
