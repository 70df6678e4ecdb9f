/*
 * Keeps, per window handle, appended text in a StringBuilder and a separate pending text that each
 * SetText replaces outright. GetLength counts both; TakeText returns only the appended part,
 * GetCommittedText only the pending part while nothing is appended, and ConsumeText or Clear drop
 * both. Appends and the final merge in ConsumeText insert a space between pieces when NeedsSpace
 * says so.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App {
	internal sealed class WindowTextCache {
		readonly Dictionary<IntPtr, StringBuilder> buffers = new Dictionary<IntPtr, StringBuilder>();
		readonly Dictionary<IntPtr, string> pendingTexts=new Dictionary<IntPtr,string>();
		public int GetLength(IntPtr window){return GetBufferedLength(window)+GetPendingText(window).Length;}
		public void SetText(IntPtr window,string text){if(window==IntPtr.Zero)return;if(string.IsNullOrEmpty(text))pendingTexts.Remove(window);else pendingTexts[window]=text;}
		/// <summary>
		/// Clears only the pending text; earlier appended text stays, and the new text is appended
		/// after it.
		/// </summary>
		public void ReplaceText(IntPtr window,string text){if(window==IntPtr.Zero)return;pendingTexts.Remove(window);AppendText(window,text);}
		public void AppendText(IntPtr window,string text){
			if(window==IntPtr.Zero||string.IsNullOrEmpty(text))return;
			StringBuilder buffer;
			if(!buffers.TryGetValue(window,out buffer)){buffer=new StringBuilder();buffers.Add(window,buffer);}
			if(NeedsSpace(buffer,text))buffer.Append(' ');
			buffer.Append(text);
		}
		static bool NeedsSpace(StringBuilder buffer,string text){
			if(buffer==null||buffer.Length==0||string.IsNullOrEmpty(text))return false;
			char last=buffer[buffer.Length-1];char first=text[0];
			// No space is added next to existing whitespace, before or after the listed
			// ideographic and kana ranges, or before closing punctuation: "hello" then "world"
			// gives "hello world", while "hello" then "." gives "hello.".
			if(char.IsWhiteSpace(first)||char.IsWhiteSpace(last)||IsCjk(LastCodePoint(buffer))||IsCjk(FirstCodePoint(text)))return false;
			return !IsClosingPunctuation(first);
		}
		/// <summary>
		/// Joins a trailing surrogate pair so a supplementary character above 0xFFFF, such as one
		/// in the 0x20000 range, is tested whole.
		/// </summary>
		static int LastCodePoint(StringBuilder buffer){int index=buffer.Length-1;if(index>0&&char.IsLowSurrogate(buffer[index])&&char.IsHighSurrogate(buffer[index-1]))return char.ConvertToUtf32(buffer[index-1],buffer[index]);return buffer[index];}
		static int FirstCodePoint(string text){return char.ConvertToUtf32(text,0);}
		static bool IsCjk(int codePoint){return codePoint == 0x3005 || (codePoint >= 0x3040 && codePoint <= 0x30FF) || (codePoint >= 0x31F0 && codePoint <= 0x31FF) || (codePoint >= 0x3400 && codePoint <= 0x4DBF) || (codePoint >= 0x4E00 && codePoint <= 0x9FFF) || (codePoint >= 0xF900 && codePoint <= 0xFAFF) || (codePoint >= 0xFF66 && codePoint <= 0xFF9F) || (codePoint >= 0x20000 && codePoint <= 0x2FA1F);}
		static bool IsClosingPunctuation(char c){return c == ',' || c == '.' || c == ';' || c == ':' || c == '!' || c == '?' || c == '\u2026' || c == ')' || c == ']' || c == '}' || c == '\u00BB';}
		int GetBufferedLength(IntPtr window){StringBuilder buffer;return buffers.TryGetValue(window,out buffer)?buffer.Length:0;}
		string GetPendingText(IntPtr window){string text;return pendingTexts.TryGetValue(window,out text)?text:string.Empty;}
		public string TakeText(IntPtr window)
		{
			StringBuilder buffer;
			if(window==IntPtr.Zero||!buffers.TryGetValue(window,out buffer))return string.Empty;
			buffers.Remove(window);
			return buffer.ToString();
		}
		public string GetCommittedText(IntPtr window) {
			// Returns empty while appended text exists, so pending text counts as committed only
			// on its own.
			if(window==IntPtr.Zero||GetBufferedLength(window)>0)return string.Empty;
			return GetPendingText(window);
		}
		// The pair is removed from both maps whether or not it is presented.
		public string ConsumeText(IntPtr window) {
			if(window==IntPtr.Zero)return string.Empty;
			StringBuilder buffer;
			if(!buffers.TryGetValue(window,out buffer))buffer=null;
			string pending=GetPendingText(window);buffers.Remove(window);pendingTexts.Remove(window);
			// With buffer "a" and pending "b", the result is "a b"; the buffer has already been
			// removed from the map, so appending to it changes no stored state.
			if(buffer==null||buffer.Length==0)return pending;
			if(pending.Length==0)return buffer.ToString();
			if(NeedsSpace(buffer,pending))buffer.Append(' ');
			return buffer.Append(pending).ToString();
		}
		public void Clear(IntPtr window)
		{
			if(window==IntPtr.Zero)return;
			buffers.Remove(window);
			pendingTexts.Remove(window);
		}
	}
}
