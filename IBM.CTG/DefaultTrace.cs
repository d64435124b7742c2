/*
 * Writes the library's trace records to System.Diagnostics.Trace, implementing ITrace explicitly
 * so callers reach these methods only through the interface. Every record begins with a prefix
 * from WriteTracePrefix: time, thread name or managed thread id, a four-digit hex trace id (or
 * blanks when the id is -1, used for continuation lines), and the source's type name. Each record
 * method except PrintHeader builds its text in a StringBuilder, writes it in one call and flushes
 * at once. DataDump reads Trace.DataDumpOffset and Trace.DataDumpLength to pick which bytes to
 * show and hides bytes covered by the given masks.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;

namespace IBM.CTG
{
    internal class DefaultTrace : ITrace
    {
        /// <summary>
        /// Each instance adds its own FlushTrace handler, so the closing "Trace ended" line is
        /// written once per constructed instance when the process exits.
        /// </summary>
        public DefaultTrace()
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(FlushTrace);
        }

        void ITrace.PrintHeader()
        {
            // The product attribute is read from the executing assembly and dereferenced below
            // without a null check.
            Assembly asm = Assembly.GetExecutingAssembly();
            AssemblyProductAttribute product =
               (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));

            double DotNetVersion = 0;
            /* 
             * method used to determine .Net version between versions 4.0 and 4.1
             * interpreted from Microsoft "How to determine which versions of the .NET Framework are installed" :
             *                      http://support.microsoft.com/kb/318785/en-gb
             */
            AssemblyName name = new AssemblyName("System.Runtime"); //current .Net dll assembly to determin 4.0 from 4.1
            // DotNetVersion is 1 when the loaded System.Runtime assembly's full name contains
            // "Version=4.1.1", and 2 for any other name.
            if (Assembly.Load(name).FullName.Contains("Version=4.1.1"))
            {
                DotNetVersion = 1;
            }
            else
            {
                DotNetVersion = 2;
            }

            // OsPlatform stays null when none of the three platform checks match; composite
            // formatting then prints an empty string after "OSPlatform:".
            string OsPlatform = null;

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** {0:dd/MM/yy} {1} {2} trace V10.1.0.0 Build Level d1010-20250408-1235 ***",
                DateTime.Now,
                product.Product,
                asm.ManifestModule.Name));

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** .NET Core version: {1} FrameWork Version: {2}",
                DateTime.Now,
                DotNetVersion,
                System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** Operating System: {1}",
                DateTime.Now,
                System.Environment.OSVersion.VersionString));

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { OsPlatform = "Windows"; }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { OsPlatform = "Linux"; }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) { OsPlatform = "OSX"; }

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** OSPlatform: {1}",
                DateTime.Now,
                OsPlatform ));

            string processArch;
            // A pointer size of 4 marks a 32-bit process; every other size is reported as x64.
            if (IntPtr.Size == 4)
            {
                processArch = "x86";
            }
            else
            {
                processArch = "x64";
            }

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** Process ID: {1} ({2} architecture)",
                DateTime.Now,
                Process.GetCurrentProcess().Id,
                processArch));

            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** Trace Level: {1}",
                DateTime.Now,
                Trace.TraceLevel));
        }

        /// <summary>
        /// A record whose stack-trace lines are each given the same prefix as the first line (with
        /// id -1), ending with an end marker, so the block stays grouped in the trace.
        /// </summary>
        void ITrace.Exc(Object source, int traceID, Exception ex)
        {
            StringBuilder buffer = new StringBuilder(640);

            WriteTracePrefix(source, traceID, buffer);

            string trace;

            // An exception that has not yet been thrown has a null StackTrace, so the current call
            // stack is captured instead, skipping this frame and including file information.
            if (ex.StackTrace == null)    // The exception was thrown, no stack trace available
            {
                buffer.AppendFormat("* Throwing {0} ({1})", ex.GetType().FullName, ex.Message);

                StackTrace stackTrace = new StackTrace(1, true); // Don't add this method to stack
                trace = stackTrace.ToString();
            }
            else // The exception was caught, .NET is supplying a stack trace
            {
                buffer.AppendFormat("* Caught {0} ({1})", ex.GetType().FullName, ex.Message);
                trace = ex.StackTrace;
            }
            buffer.AppendLine();

            // a bit messy but we need to add a prefix on each line which Trace.WriteLineIf doesnt do.
            string[] lines = trace.Split('\n');
            foreach (string line in lines)
            {
                WriteTracePrefix(source, -1, buffer);
                buffer.Append("*    ");
                buffer.AppendLine(line.Trim());
            }
            WriteTracePrefix(source, -1, buffer);
            buffer.Append("* End of stack trace");
            
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        void ITrace.Entry(Object source, int traceID, string method, params Object[] args)
        {
            StringBuilder buffer = new StringBuilder(160);

            WriteTracePrefix(source, traceID, buffer);

            buffer.Append("-> [");
            buffer.Append(method);
            buffer.Append("] (");

            // Each argument is followed by ", " and the last two characters are cut afterwards, so
            // args {"a", null} give "(a, null)" and an empty array gives "()".
            if (args.Length > 0)
            {
                foreach (Object arg in args)
                {
                    if (arg == null)
                    {
                        buffer.Append("null, ");
                    }
                    else
                    {
                        buffer.Append(arg.ToString());
                        buffer.Append(", ");
                    }
                }
                buffer.Remove(buffer.Length - 2, 2); // remove the trailing comma
            }
            buffer.Append(")");
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        void ITrace.Exit(Object source, int traceID, string method)
        {
            StringBuilder buffer = new StringBuilder(160);

            WriteTracePrefix(source, traceID, buffer);

            buffer.Append("<- [");
            buffer.Append(method);
            buffer.Append("]");
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        void ITrace.Exit(Object source, int traceID, string method, Object retVal)
        {
            StringBuilder buffer = new StringBuilder(160);

            WriteTracePrefix(source, traceID, buffer);

            buffer.Append("<- [");
            buffer.Append(method);

            // A null return value is still shown, as "(null)", so it differs from the overload
            // that traces no value.
            if (retVal != null)
            {
                buffer.Append("] (");
                buffer.Append(retVal.ToString());
                buffer.Append(")");
            }
            else
            {
                buffer.Append("] (null)");
            }
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        void ITrace.Line(Object source, int traceID, string message, params Object[] inserts)
        {
            StringBuilder buffer = new StringBuilder(160);

            WriteTracePrefix(source, traceID, buffer);

            buffer.Append(": ");
            // Nulls are replaced with the text "null" before formatting; null elements are
            // overwritten in the array that was passed in.
            if (inserts == null)
            {
                inserts = new Object[1];
                inserts[0] = "null";
            }
            else
            {
                for (int i = 0; i < inserts.Length; i++)
                {
                    if (inserts[i] == null)
                    {
                        inserts[i] = "null";
                    }
                }
            }
            // Formatting uses the invariant culture, so numbers and dates in trace messages look
            // the same on every machine.
            buffer.AppendFormat(CultureInfo.InvariantCulture, message, inserts);
            System.Diagnostics.Trace.WriteLine(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        void ITrace.DataDump(Object source, int traceID, byte[] data, string caption, params MaskSection[] masks)
        {
            // Worked example: 100 bytes with DataDumpOffset 16 and DataDumpLength 64 gives 84, cut
            // to 64; an offset past the end gives a negative value, set to 0, so only the heading
            // line is written.
            long length = (data.Length - Trace.DataDumpOffset);

            // Don't dump more bytes than our DataDumpLength
            if (length > Trace.DataDumpLength)
            {
                length = Trace.DataDumpLength;
            }
            else if (length < 0)
            {
                length = 0;
            }

            // About four characters per dumped byte (two hex digits, one ASCII character, spacing)
            // plus room for the prefix and heading.
            StringBuilder buffer = new StringBuilder((int)length * 4 + 250);

            WriteTracePrefix(source, traceID, buffer);

            buffer.AppendFormat(
                CultureInfo.InvariantCulture,
                "# Dump : {0}/{1} bytes, offset {2} : {3}",
                length,
                data.Length,
                Trace.DataDumpOffset,
                caption);

            buffer.AppendLine();

            // Rows are labelled with the absolute offset into data, printed as five decimal
            // digits, not the position within the dump.
            long p = Trace.DataDumpOffset;

            int nextMask = 0;

            // Print the whole dump in 16 byte chunks
            for (; p < Trace.DataDumpOffset + length;
                p += 16)
            {
                long end = p + 16;

                if (end > (Trace.DataDumpOffset + length))
                {
                    end = Trace.DataDumpOffset + length;
                }

                buffer.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "# {0:d5}: ",
                    p);

                // The ASCII column starts with a space that separates it from the hex digits.
                StringBuilder ascii = new StringBuilder(" ", 2 + (int)(end - p));

                for (long i = p; i < end; i++)
                {
                    // Masks must be sorted by Offset and must not overlap, because nextMask only
                    // moves forward, past every mask that ends at or before this byte. A dump that
                    // starts after the end of a mask therefore still masks the later ones.
                    while (masks.Length > nextMask && i >= (masks[nextMask].Offset + masks[nextMask].Length))
                    {
                        nextMask++;
                    }

                    // should the byte be masked
                    if (masks.Length > nextMask && i >= masks[nextMask].Offset && i < (masks[nextMask].Offset + masks[nextMask].Length))
                    {
                        buffer.Append("**");
                        ascii.Append('*');
                    }
                    else
                    {
                        buffer.AppendFormat(
                            CultureInfo.InvariantCulture,
                            "{0:X2}",
                            data[i]);

                        // Bytes below 32 or above 127 print as '.', so control and high bytes
                        // cannot break the line layout.
                        if (data[i] < 32 || data[i] > 127)
                        {
                            ascii.Append('.');
                        }
                        else
                        {
                            ascii.Append((char)data[i]);
                        }
                    }

                    // A space after every fourth byte of the row splits the hex into groups of
                    // four.
                    if ((i - p + 1) % 4 == 0)
                    {
                        // Space every 4 bytes
                        buffer.Append(' ');
                    }
                }

                // If we are not dumping a full 16 byte chunk, pad out to align the end of the line
                if (end < p + 16)
                {
                    // Worked example: a last row of 5 bytes holds 10 hex digits and 1 space; pad
                    // is 11, giving 22 + 14/4 = 25 spaces, reaching the 36 columns of a full row.
                    long pad = p + 16 - end;

                    // 1 space per 4 byte chunk
                    buffer.Append(new string(' ', (int)(pad * 2 + (pad + 3) / 4)));
                }

                // Add the string representation after the hex dump
                buffer.Append(ascii.ToString());
                buffer.AppendLine();
            }

            // Write rather than WriteLine, because every row already ends with its own newline.
            System.Diagnostics.Trace.Write(buffer.ToString());
            System.Diagnostics.Trace.Flush();
        }

        /// <summary>
        /// Runs on process exit, writing the end time and date and flushing so buffered listeners
        /// keep the last records.
        /// </summary>
        private static void FlushTrace(object sender, EventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss:fff} *** Trace ended {0:dd/MM/yy}",
                DateTime.Now));

            System.Diagnostics.Trace.Flush();
        }

        private static void WriteTracePrefix(object source, int traceID, StringBuilder buffer)
        {
            buffer.AppendFormat(CultureInfo.InvariantCulture, "{0:HH:mm:ss:fff} ", DateTime.Now);

            if (Thread.CurrentThread.Name != null)
            {
                buffer.Append(Thread.CurrentThread.Name);
                buffer.Append(" ");
            }
            else
            {
                buffer.AppendFormat(CultureInfo.InvariantCulture, "Thread-{0} ",
                    Thread.CurrentThread.ManagedThreadId);
            }

            // An id of -1 is written as seven spaces, the width of "[XXXX] ", so continuation
            // lines line up under the heading line.
            if (traceID != -1)
            {
                buffer.AppendFormat(CultureInfo.InvariantCulture, "[{0:X4}] ", traceID);
            }
            else
            {
                buffer.Append("       ");
            }

            // Callers from static code can pass a Type as the source, and its own name is printed
            // rather than the name of the Type class.
            Type type = source as Type;
            if (type == null)
            {
                type = source.GetType();
            }

            buffer.Append(type.Name);
            buffer.Append(" ");
        }
    }
}
