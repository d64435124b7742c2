using System;

namespace IBM.CTG
{
	/// <summary>
	/// CctgUtils
	/// </summary>
	internal partial class CtgUtils
	{
		//Disable default Constructor
		private CtgUtils()
		{
		}

		/**
		*  conver managed String to native sbyte[]
		*/
		public static unsafe sbyte* MgdStringToNtvChar(string src)
		{
			sbyte* retVal;

			if (src != null)
			{
				int len = src.Length + 1; // 1 extra for null
				retVal = (sbyte*)Module1.ok((uint)len); // malloc the space
				CtgUtils.MgdStringToNtvChar(src, retVal, len); // convert managed to native
			}
			else
			{
				// A null input still returns a one-byte buffer holding just the terminator, so
				// callers always get a valid empty native string.
				retVal = (sbyte*)Module1.ok(1); // malloc the space
				*retVal = 0; // add the null
			}

			return retVal;
		}

		/**
		*  convert native sbytes to Managed String
		*/
		public static unsafe string NtvCharToMgdString(sbyte* src)
		{
			sbyte* i = src;
			if (0 != (*i))
				do
					++i;
				while (0 != (*i));

			// The scan stops at the first zero byte, so the string holds everything before the
			// terminator; trailing blanks are then stripped, and a buffer of only blanks yields an
			// empty string.
			return (new string(src, 0, (int)(i - src))).TrimEnd(new Char[] { ' ' });
		}

		public static unsafe string NtvCharToMgdString(sbyte* src, int len)
		{
			int i = 0;
			// Stops at the first zero byte or after len bytes, whichever comes first, so an
			// unterminated buffer is read no further than len; len of zero or less gives an empty
			// string.
			if (0 < len)
				while (((*(i + src)) != 0) && (++i < len))
					;
			return (new string(src, 0, i)).TrimEnd(new Char[] { ' ' });
		}

		/**
		*  Get String from ResourceBundle using key passed
		*/
		public static string GetMessage(string msgKey)
		{
			Trace.Entry(null, "CtgUtils.GetMessage", msgKey);

			// The manager is created on first use and kept for later calls.
			if (resMgr == null)
			{
				Trace.Line(null, "Loading IBM.CTG.Messages resources");
				resMgr = new System.Resources.ResourceManager("IBM.CTG.Messages",
															  System.Reflection.Assembly.GetExecutingAssembly());
			}

			string retVal = resMgr.GetString(msgKey);

			Trace.Exit(null, "CtgUtils.GetMessage", retVal);

			return retVal;
		}

		private static System.Resources.ResourceManager resMgr;
	}
}
