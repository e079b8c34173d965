using System;


namespace App
{
#region Initialization routines

	internal partial class BasicParser : Language
	{
		// summary: repeatedly skips whitespace and %...% sections until done.
		// Only when something is consumed is the position adjusted.
		// returns true if not at end
		private bool ScanPercentSection()
		
		{
			bool bRet=true;
			int oldIndex;

			// The loop alternates between blanks and %...% sections, so a run like "  %a% %b%  x"
			// is skipped until 'x'. A '%' with no closing '%' is left in place and the position is
			// put back on it.
			while (bRet)
			{
				bRet = SkipWhitespace();

				if (!TryConsumeToken("%"))
				{
					break;
				}
				oldIndex = Position;

				Position++;  // skip over '%'
				string tmp;
				if (!ReadUntil("%", out tmp))
				{
					Position=oldIndex;
					return bRet;
				}
			}
			return bRet;
		}

#endregion

#region Low level code to read chars/strings/numbers and table entries

		// Skip zero or more white space elements in the source
		// returns false if at end, otherwise true
		private bool SkipWhitespace ()
		{
			return SkipWhitespaceTracked(true);
		}

		// This version also reports line continuations when reportContinuations is set
		private bool SkipWhitespaceTracked (bool reportContinuations)
		{
			return SkipWhitespaceCore(ref Position, ref lineCount, SelectedKey.Length, reportContinuations);
		}

		// INPUTS:
		//
		// SelectedKey = the source string
		// ioPosition = start position
		// ioLine = start line
		// endIndex = end index
		// reportContinuations = report line continuations when found?
		//
		// OUTPUTS:
		// returns false if the end of the requested segment was reached, true if a
		//         real character was found before it
		// ioPosition = ending position
		// ioLine = ending line
		// lineStart = start position of the current line

		private bool SkipWhitespaceCore (ref int ioPosition, ref int ioLine, int endIndex, bool reportContinuations)
		{
			bool bRet=true;

			bool bIsNewLine=false;

			if (ioPosition>=SelectedKey.Length)
				return false;
		
			if (ioPosition==0)
				bIsNewLine=true;

			// Find first char which is not whitespace

			while (true)
			{
				// lineStart is refreshed on every pass while on a new line. After a break it
				// therefore ends up at the first non-blank character of that line rather than at
				// the line break.
				if (bIsNewLine)
					lineStart=ioPosition; // remember where the current line starts

				// endIndex may be smaller than the source length, which limits the scan to a
				// segment of the source.
				if (ioPosition>=endIndex)
				{
					bRet = false;
					break;  // Could literally be 'at end' (i.e. correct size given) or could be 'out of range' (no actual chars read)
				}

				// READ IN CHAR...
				char c=SelectedKey[ioPosition];
				switch (c)
				{
					case ' ': ioPosition++; continue;
					case '\t':  // tab
						ioPosition++;
						continue;

					case '\r':
						ioPosition++;
						continue;

					case '\n':
						ioPosition++;
						ioLine++;
						bIsNewLine=true;
						continue;

					// A backslash and the rest of its line are skipped as a continuation. The
					// diagnostic log is told where the continuation starts and where scanning
					// resumes only when reportContinuations is set.
					case '\\':
						if (reportContinuations)
							ParseContext.DiagnosticLog.MarkContinuation(ioPosition);

						// Line continuation
						bIsNewLine= SkipLine(ref ioPosition, ref ioLine);

						if (reportContinuations)
							ParseContext.DiagnosticLog.ResumeAt(ioPosition, ParseContext.PositionFactory);
						continue;
				}
				break;
			}
			// The scan position is recorded even when the end is reached, so LastScanPosition
			// always shows where skipping stopped.
			ParseContext.ParseState.LastScanPosition=ioPosition;
			return bRet;
		}
		/*****************************************************************************
		*    Method            : SkipBlanks
		*    Description       : Returns false if at end, else true; moves position past
		*                        spaces and tabs only.  Unlike SkipWhitespace no
		*                        line breaks are crossed.  It is supposed to be fast.
		******************************************************************************/
		private bool SkipBlanks (ref int position)
		{
			int endIndex = SelectedKey.Length;

			bool bReturn=true;
			char theChar;
			while (true)
			{
				if (position>=endIndex)
				{
					bReturn = false;
					break;
				}
				theChar=SelectedKey[position];
				if (theChar==' ' || theChar=='\t')
				{
					position++;
					continue;
				}
				break;
			}
			// As with SkipWhitespaceCore, the stop position is published whether or not a
			// character was found.
			ParseContext.ParseState.LastScanPosition=position;
			return bReturn;
		}
		// Move to the next position in the source holding one of the given delimiting characters
		// removeDelimiter = move past the delimiting character?
		// returns true if a delimiting character was found; otherwise the position is unchanged
		private bool SkipUntilAny (char[] delimiters, bool removeDelimiter)
		{
			int startIndex = Position;
			int i;
			while (Position<SelectedKey.Length)
			{
				for (i=0; i<delimiters.Length; i++)
				{
					if (SelectedKey[Position]==delimiters[i])
					{
						if (removeDelimiter)
							Position++;
						return true;
					}
				}
				Position++;
			}
			// When no delimiter is found, the scan is undone so that the caller keeps its place.
			Position=startIndex;
			return false;
		}
		// Read and consume a positive decimal integer string
		// INPUT
		// allowDecimalPoint = sets if can end in decimal point
		// OUTPUT
		// value = stores value read
		// returns false if at end or not a number
		private bool TryReadUnsignedNumber (out int value, bool allowDecimalPoint)
		{
			SkipWhitespace();
			if (Position>=SelectedKey.Length)
			{
				value=0;
				return false;
			}
		
			int startIndex=Position;
		
			// The accumulator starts at 1 so that the first digit sets it by multiplication; it is
			// then 0 to 9 before any further digits are added.
			value=1;
		
			if (!char.IsDigit(SelectedKey[Position]))
			{
				Position=startIndex;
				return false;
			}
		
			// first digit
			value = value * (SelectedKey[Position]- 48);
		
			while (true)
			{

				Position++;
				if (Position>=SelectedKey.Length)
					return true;

				// With allowDecimalPoint the position stays on the '.', so the caller can go on to
				// read a fraction. Without it the whole read is undone, so "12.5" is never taken
				// as 12.
				if (SelectedKey[Position]=='.')
				{
					if (allowDecimalPoint)
						return true;					
					Position=startIndex;
					return false;
				}
				if (!char.IsDigit(SelectedKey[Position]))
					break;
				value *=10;
				value += (SelectedKey[Position]-48);
			}
			return true;
		}

		// Read an integer value (optionally negative); fails on a decimal point
		private bool TryReadSignedInteger (out int value)
		{
			SkipWhitespace();
			if (Position>=SelectedKey.Length)
			{
				value=0;
				return false;
			}

			int startIndex=Position;
	
			// A lone '-' at the end of the source is rejected and the position is restored, so the
			// '-' is left unconsumed.
			if (SelectedKey[Position]=='-')
			{
				value=-1;
				Position++;
				if (Position>=SelectedKey.Length)
				{
					Position=startIndex;
					return false;
				}
			}
			else
				value=1;
			int sign=value;
		
			if (!char.IsDigit(SelectedKey[Position]))
			{
				Position=startIndex;
				return false;
			}
		
			// first digit
			value = value * (SelectedKey[Position]- 48);
		
			while (true)
			{
				Position++;
				if (Position>=SelectedKey.Length)
					return true;
				// A '.' anywhere after the digits makes the whole read fail and restores the start
				// position, so a decimal value cannot be taken as a truncated integer.
				if (SelectedKey[Position]=='.')
				{
					Position=startIndex;
					return false;
				}
				if (!char.IsDigit(SelectedKey[Position]))
					break;
				value *=10;
				value += sign * (SelectedKey[Position]-48);
			}
			return true;
		}

		// Read a decimal value followed by an optional unit:
		// " (seconds) or ' (minutes), converted to ticks

		private bool TryReadDistance (out decimal value)
		{
			if (!TryReadDecimal(out value))
				return false;
	
			// A unit mark must follow the number directly only if TryConsume skips no blanks; with
			// no mark the value stays in its own units. Example with TickPeriod 10: 2.5" gives 2.5
			// * 1000 / 10 = 250 ticks, and 1.5' gives 1.5 * 60000 / 10 = 9000 ticks.
			if (TryConsume("\""))
			{
				// seconds to ticks
				value = value * (decimal)1000.0 / (decimal)ProgramPreferences.TickPeriod;
			}
			else if (TryConsume("'"))
			{
				// minutes to ticks
				value = value * (decimal)60000.0 / (decimal)ProgramPreferences.TickPeriod;
			}
			return true;
		}
		// Read a decimal value
		// Note this is somewhat lenient:  .5 would be valid as well as 0.50
		// Note that '-' only scanned in for first character of number
		private bool TryReadDecimal (out decimal value)
		{
			value=(decimal)0.0;
			SkipWhitespace();
			if (Position>=SelectedKey.Length)
				return false;

			int startIndex=Position;
	
			int sign;
			if (SelectedKey[Position]=='-')
			{
				sign=-1;
				Position++;
				if (Position>=SelectedKey.Length)
				{
					Position=startIndex;
					return false;
				}
			}
			else
				sign=1;
		
			char c = SelectedKey[Position];
			if (!char.IsDigit(c) && c!='.')
			{
				Position=startIndex;
				return false;
			}
		
			// A number starting with '.' skips the integer part, so ".5" reads as 0.5 and "-.5" as
			// -0.5.
			if (c!='.')
			{
		
				// read units digit
				value = (decimal)(c-48);

				while (true)
				{

					Position++;
					if (Position>=SelectedKey.Length)
					{
						value = sign * value;
						return true;
					}

					c=SelectedKey[Position];
					if (c=='.')
						break;
					if (!char.IsDigit(c))
					{
						value = sign * value;
						return true;
					}

					value = value * (decimal)10.0;
					value += (decimal)(c-48);

				}
			}

			// Fraction digits are added one place at a time: "3.25" gives 3 + 2 * 0.1 + 5 * 0.01 =
			// 3.25. A trailing "." with no digits is accepted, so "3." reads as 3.
			decimal decimalPlace = (decimal)0.1;
			while (true)
			{
				Position++;
				if (Position>=SelectedKey.Length)
					break;
				c = SelectedKey[Position];
				if (!char.IsDigit(c))
					break;
				value += (decimal)(c-48) * decimalPlace;
				decimalPlace *= (decimal)0.1;
			}
			// The sign is applied last so that every digit is added as a positive amount; "-2.5"
			// builds 2.5 and then becomes -2.5.
			value = sign * value;
			return true;
		}

#endregion

#region Miscellaneous Read methods (i.e. for quoted strings and names, skip whitespace, skip comments)

		// Read a library name (identifier followed by ".lib")
		// side effect: moves position to end of read name
		private bool TryReadLibraryName(out string name)
		{
			int oldIndex = Position;

			if (TryReadIdentifier(out name))
			{
				if (TryConsumeToken(".lib"))
				{
					name += ".lib";
					return true;
				}
			}

			// A name without ".lib" is not consumed, so the identifier can be read again some
			// other way.
			Position=oldIndex;
			return false;
		}

		// reads in quoted string (with enhanced code) or unquoted string ending at a delimiter

		private bool TryReadValueText(out string text)
		{			
			// The buffer is shared with TryReadQuotedText, so it is cleared before each use.
			buffer.Clear();

			if (Position>=SelectedKey.Length)
			{
				text="";
				return false;
			}

			SkipWhitespace();

			if (Position>=SelectedKey.Length)
			{
				text="";
				return false;
			}

			// if enhanced code allowed and it looks like a single quoted string
			if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode) && SelectedKey[Position]=='\'')
			{
				return TryReadQuotedText(out text);
			}
			else
			while (true)
			{

				if (Position>=SelectedKey.Length)
				{
					text = buffer.ToString();
					return (text.Length>0);  // at end of string
				}

				char c = SelectedKey[Position];

				// if find some of these, we are done
				switch (c)
				{
					case ',': case ';':
					case '=':
					
					case '\r':
					case '\n':
					
						text = buffer.ToString();
						return (text.Length>0);  // done
				}
				buffer.Append(c);
				Position++;
			}
		}

		// Reads a string enclosed in single quotes, ex. 'fellow', and unescapes it
		private bool TryReadQuotedText (out string text)
		{			
			buffer.Clear();

			if (Position>=SelectedKey.Length)
			{
				text="";
				return false;
			}

			SkipWhitespace();

			if (Position>=SelectedKey.Length)
			{
				text="";
				return false;
			}

			if (SelectedKey[Position]=='\'')
			{

				Position++;
				while(true)
				{

					if (Position>=SelectedKey.Length)
					{
						text = buffer.ToString();
						return (text.Length>0);  // at end of string
					}

					char c = SelectedKey[Position];

					if (c=='\'')
					{
						Position++;
						// Unescaping happens only after the closing quote has been found. An
						// escaped quote \' therefore still ends the string at its quote, and the
						// backslash stays in the buffer until it is replaced here. An unterminated
						// string returns the raw text without unescaping.
						buffer.Replace("\\n", System.Environment.NewLine);
						buffer.Replace("\\t", "\t");
						buffer.Replace("\\r", "\r");
						buffer.Replace("\\'", "'");  // unescape
						text = buffer.ToString();
						return (text.Length>0);  // done
					}
					buffer.Append(c);
					Position++;
				}
			}
			text = "";
			return false;			
		}

		// reads simple name (letter followed by letters, digits or '_')
		// if CaseSensitiveVariables is off it is turned into all caps.

		// note that returns what it reads...
		private bool TryReadIdentifier(out string text)
		{

			text = "";

			if (Position >= SelectedKey.Length)
				return false;

			if (!char.IsLetter(SelectedKey[Position]))
				return false;

			text = text + SelectedKey[Position];
			Position++;
			while (true)
			{
				if (Position>=SelectedKey.Length)
					break;
				char c = SelectedKey[Position];
				if (!char.IsLetterOrDigit(c) && c!='_')
					break;
				text = text + c;
				Position++;
			}
			// Upper-casing happens after reading, so "abc" and "ABC" become the same name unless
			// CaseSensitiveVariables is set.
			if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.CaseSensitiveVariables))
				text=text.ToUpper();

			return true;
		}
		// laxer version of TryReadIdentifier that tolerates spaces inside the name
		// and warns about them, since search/replace would not find such names.
		private bool TryReadSpacedIdentifier (out string text)
		{
			int oldPos = Position;
			int spaces=0;
			int totalSpaces=0;

			text="";

			if (Position >= SelectedKey.Length)
				return false;

			// CountIndent is assumed to consume the blanks before each character and report how
			// many there were. Blanks before the first letter are counted too, so the warning
			// range begins at oldPos.
			if (!CountIndent(out spaces))
				return false;

			if (!char.IsLetter(SelectedKey[Position]))
				return false;

			text = text + SelectedKey[Position];
			Position++;
			totalSpaces+=spaces;
			while (true)
			{
				if (Position>=SelectedKey.Length)
					break;
				if (!CountIndent(out spaces))
					break;
				char c = SelectedKey[Position];
				if (!char.IsLetterOrDigit(c) && c!='_')
					break;
				text = text + c;
				Position++;
				totalSpaces+=spaces;
			}

			if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.CaseSensitiveVariables))
				text=text.ToUpper();

			if (totalSpaces>0)
			{
                // The range covers the name plus every blank skipped inside it. For example, "AB
                // C" gives 1 + 3 = 4 characters from oldPos.
                ParseContext.Warn(oldPos, oldPos + totalSpaces + text.Length,
                    "Constant \"^" + text + "\" appears to have been spelled with extraneous spaces.  Although allowable (indeed spaces are ignored when code is run), search/replace might not work correctly in editor.");
			}
			return true;
		}

#endregion

#region Protected methods dealing with reading in text/names and recognizing escape characters in quoted strings

		protected bool TryReadKeyword  (out string text)
		{
			// Any result other than None counts as success. The false argument is passed straight
			// to ScanVariable.
			return (ScanVariable(out text, false)!=ResultKind.None);
		}

#endregion
	}

}
