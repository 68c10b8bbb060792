/*
 * Checks whether strings carry a valid check digit under three independent, stateless schemes,
 * each returning false for null, blank or malformed input before any arithmetic. The GS1 and ISO
 * 7064 checks trim the input, accept only ASCII digits of an allowed length, and compare a
 * computed digit with the last character. The IBAN check drops whitespace and uppercases, and on
 * success returns that compact form.
 */
using System;

namespace ValraVan.Validation.Primitives
{
	public static class CheckDigits
	{
		public static bool IsValidGs1Mod10(string value, params int[] allowedLengths)
		{
			int sum, weight;
			bool weightIsThree;
			string trimmed;

			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			trimmed = value.Trim();

			// Lengths are compared after trimming; if no allowedLengths are passed, every input is
			// rejected.
			if (Array.IndexOf(allowedLengths, trimmed.Length) < 0)
			{
				return false;
			}

			foreach (char c in trimmed)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}

			sum = 0;
			weightIsThree = true;

			// Weights alternate 3, 1, 3, ... starting just left of the check digit; for "17", sum
			// is 1*3=3 and (10-3)%10=7 matches.
			for (int i = trimmed.Length - 2; i >= 0; --i)
			{
				weight = weightIsThree ? 3 : 1;
				sum += (trimmed[i] - '0') * weight;
				weightIsThree = !weightIsThree;
			}

			return ((10 - sum % 10) % 10) == (trimmed[trimmed.Length - 1] - '0');
		}

		public static bool IsValidIbanMod97(string value, out string normalized)
		{
			int mod;
			string alphaNumeric;
			string rearranged;
			scoped Span<char> buffer;

			// Stays empty on every false return.
			normalized = string.Empty;

			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			// An IBAN holds at most 34 characters, so a 35th non-space character returns false
			// rather than overrunning the buffer.
			buffer = stackalloc char[34];
			int count = 0;

			foreach (char c in value)
			{
				if (char.IsWhiteSpace(c))
				{
					continue;
				}

				if (!char.IsLetterOrDigit(c) || count >= buffer.Length)
				{
					return false;
				}

				buffer[count++] = char.ToUpperInvariant(c);
			}

			if (count < 4)
			{
				return false;
			}

			alphaNumeric = new string(buffer.Slice(0, count));
			// The first four characters move to the end. Each letter is read as two digits (A=10),
			// one digit at a time, which keeps the running remainder below 97; a valid number
			// leaves 1.
			rearranged = string.Concat(alphaNumeric.AsSpan(4), alphaNumeric.AsSpan(0, 4));
			mod = 0;

			foreach (char c in rearranged)
			{
				if (char.IsDigit(c))
				{
					mod = (mod * 10 + (c - '0')) % 97;
				}
				else
				{
					int letter = c - 'A' + 10;
					mod = (mod * 10 + (letter / 10)) % 97;
					mod = (mod * 10 + (letter % 10)) % 97;
				}
			}

			if (mod != 1)
			{
				return false;
			}

			normalized = alphaNumeric;

			return true;
		}
		public static bool IsValidIso7064Mod11Comma10(string value, int length = 9)
		{
			int p;
			string trimmed;

			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			trimmed = value.Trim();

			if (trimmed.Length != length)
			{
				return false;
			}

			foreach (char c in trimmed)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}

			// For "19" with length 2: s=(10+1)%10=1, then p=2, and (11-2)%10=9 equals the last
			// digit.
			p = 10;

			for (int i = 0; i < length - 1; ++i)
			{
				int s = (p + (trimmed[i] - '0')) % 10;

				if (s == 0)
				{
					s = 10;
				}

				p = (s * 2) % 11;
			}

			return ((11 - p) % 10) == (trimmed[trimmed.Length - 1] - '0');
		}
	}
}
