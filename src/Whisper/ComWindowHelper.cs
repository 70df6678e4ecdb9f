/*
 * Reads the caret position from a running COM automation server and later replaces the text typed
 * after it, using late-bound reflection calls. TryGetSelectionStart and TryReplaceSelection run
 * the same guards in the same order: TryValidateWordWindow checks the focused window's process by
 * name, Marshal.GetActiveObject fetches the running server, and MatchesTargetWindow ties the
 * server's active window to that process. The caller keeps the start from the first call and
 * passes it to the second, since nothing is stored between them. Failures come back as a false
 * result plus a diagnostics string rather than an exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Strings;
using DraraNex;

namespace Whisper
{
    /// <summary>
    /// Reads and replaces the selection of a COM automation server whose
    /// active window belongs to the same process as the focused window.
    /// </summary>
    internal static class ComWindowHelper
    {
        /// <summary>
        /// Binding flags for the three late-bound call shapes; Type.InvokeMember on a COM object
        /// dispatches these by name through IDispatch.
        /// </summary>
        private const BindingFlags PropertyGet =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
        private const BindingFlags PropertySet =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty;
        private const BindingFlags MethodInvoke =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod;

        /// <summary>Resolves the selection before insertion starts.</summary>
        public static bool TryGetSelectionStart(IntPtr targetWindow, out int textFieldSelectionStart, out string diagnostics)
        {
            // -1 is the failure value, and TryReplaceSelection rejects any negative start, so a
            // failed preparation cannot be passed on to a replace.
            textFieldSelectionStart = -1;
            diagnostics = string.Empty;
            object application = null;
            object selection = null;
            try
            {
                if (!TryValidateWordWindow(targetWindow, out diagnostics))
                {
                    return false;
                }

                // GetActiveObject returns the instance registered under the ProgID in the running
                // object table and throws if none is running; the catch below reports that as the
                // failure prefix plus the exception type name.
                application = Marshal.GetActiveObject(StringTable.GetAutomationProgId());
                // Whichever instance is registered may not own the focused window, so this check
                // ties it to that window's process.
                if (!MatchesTargetWindow(application, targetWindow, out diagnostics))
                {
                    return false;
                }

                selection = GetProperty(application, StringTable.GetSelectionPropertyName());
                int selectionStart = Convert.ToInt32(
                    GetProperty(selection, StringTable.GetStartPropertyName()),
                    CultureInfo.InvariantCulture);
                int selectionEnd = Convert.ToInt32(
                    GetProperty(selection, StringTable.GetEndPropertyName()),
                    CultureInfo.InvariantCulture);
                // Only a collapsed caret (start equal to end) is accepted, because the replace
                // step measures typed text as the distance from this position to the caret.
                if (selectionStart != selectionEnd)
                {
                    diagnostics = StringTable.GetSelectionNotCollapsedDiagnostic();
                    return false;
                }

                textFieldSelectionStart = selectionStart;
                diagnostics = StringTable.GetPreparedDiagnostic();
                return true;
            }
            catch (Exception ex)
            {
                diagnostics = StringTable.GetPrepareFailurePrefix() + ex.GetType().Name;
                return false;
            }
            finally
            {
                // Both references are released on every path, early returns included, with the
                // selection released before the application it came from.
                ReleaseComObject(selection);
                ReleaseComObject(application);
            }
        }

        /// <summary>Revalidates immediately before replacing the text typed
        /// since the recorded selection start.</summary>
        public static bool TryReplaceSelection(
            IntPtr targetWindow,
            int expectedSelectionStart,
            string insertedText,
            string replacementText,
            out string diagnostics)
        {
            diagnostics = string.Empty;
            // A negative start is what TryGetSelectionStart leaves on failure, so this also
            // rejects a replace that had no successful preparation.
            if (expectedSelectionStart < 0 || insertedText == null || replacementText == null)
            {
                diagnostics = StringTable.GetMissingPreparedStateDiagnostic();
                return false;
            }

            object application = null;
            object selection = null;
            try
            {
                // The checks are repeated because focus or the server's active window may have
                // changed since preparation.
                if (!TryValidateWordWindow(targetWindow, out diagnostics))
                {
                    return false;
                }

                application = Marshal.GetActiveObject(StringTable.GetAutomationProgId());
                if (!MatchesTargetWindow(application, targetWindow, out diagnostics))
                {
                    return false;
                }

                selection = GetProperty(application, StringTable.GetSelectionPropertyName());
                int selectionStart = Convert.ToInt32(
                    GetProperty(selection, StringTable.GetStartPropertyName()),
                    CultureInfo.InvariantCulture);
                int selectionEnd = Convert.ToInt32(
                    GetProperty(selection, StringTable.GetEndPropertyName()),
                    CultureInfo.InvariantCulture);
                // The caret must still be collapsed and must not sit before the recorded start, or
                // the span to replace cannot be computed.
                if (selectionStart != selectionEnd || selectionEnd < expectedSelectionStart)
                {
                    diagnostics = StringTable.GetSelectionChangedDiagnostic();
                    return false;
                }

                // Example: start 100 and 12 inserted characters; a caret at 114 gives typedLength
                // 14, off by 2, which passes, while a caret at 120 gives 20, off by 8, which is
                // rejected.
                int typedLength = selectionEnd - expectedSelectionStart;
                if (Math.Abs(typedLength - insertedText.Length) > 4)
                {
                    diagnostics = StringTable.GetInsertedLengthMismatchDiagnostic();
                    return false;
                }

                // Selects the span from the recorded start to the current caret, then overwrites
                // it by assigning the selection's text.
                InvokeMethod(selection, StringTable.GetSetRangeMethodName(), expectedSelectionStart, selectionEnd);
                SetProperty(selection, StringTable.GetTextPropertyName(), replacementText);
                try
                {
                    // Collapses the caret just after the replacement, so start 100 with 10
                    // replacement characters puts it at 110. A failure here is ignored because the
                    // text is already replaced, and the method still reports success.
                    int replacedEnd = expectedSelectionStart + replacementText.Length;
                    InvokeMethod(selection, StringTable.GetSetRangeMethodName(), replacedEnd, replacedEnd);
                }
                catch
                {
                }

                diagnostics = StringTable.GetReplacedDiagnostic();
                return true;
            }
            catch (Exception ex)
            {
                diagnostics = StringTable.GetReplaceFailurePrefix() + ex.GetType().Name;
                return false;
            }
            finally
            {
                ReleaseComObject(selection);
                ReleaseComObject(application);
            }
        }

        /// <summary>
        /// Confirms that the automation server's active window belongs to the
        /// same process as the focused window.
        /// </summary>
        private static bool MatchesTargetWindow(
            object application,
            IntPtr targetWindow,
            out string diagnostics)
        {
            diagnostics = string.Empty;
            object window = null;
            try
            {
                // The active window's Hwnd property is converted to an int and turned back into an
                // IntPtr for the process lookup.
                window = GetProperty(application, StringTable.GetActiveWindowPropertyName());
                int hwnd = Convert.ToInt32(
                    GetProperty(window, StringTable.GetHwndPropertyName()),
                    CultureInfo.InvariantCulture);
                uint activeProcessId;
                NativeMethods.GetWindowThreadProcessId(new IntPtr(hwnd), out activeProcessId);
                uint targetProcessId;
                NativeMethods.GetWindowThreadProcessId(targetWindow, out targetProcessId);
                // A zero process id means the handle resolved to no window, and it is rejected
                // even when the target id is also zero. Exceptions are not caught here and reach
                // the public method's catch.
                if (activeProcessId == 0 || activeProcessId != targetProcessId)
                {
                    diagnostics = StringTable.GetWindowMismatchDiagnostic();
                    return false;
                }
                return true;
            }
            finally
            {
                ReleaseComObject(window);
            }
        }

        /// <summary>
        /// Rejects a zero handle, a failed GetWindowThreadProcessId call (it returns thread id 0 on
        /// failure) or a zero process id. It then requires the owning process name to equal the
        /// expected name, compared ordinally and ignoring case.
        /// </summary>
        private static bool TryValidateWordWindow(IntPtr targetWindow, out string diagnostics)
        {
            diagnostics = string.Empty;
            uint processId;
            if (targetWindow == IntPtr.Zero
                || NativeMethods.GetWindowThreadProcessId(targetWindow, out processId) == 0
                || processId == 0)
            {
                diagnostics = StringTable.GetInvalidFocusedWindowDiagnostic();
                return false;
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has the id, and
                // ProcessName throws InvalidOperationException once the process has exited. Each
                // maps to its own diagnostic, and any other exception reaches the public method's
                // catch.
                using (Process process = Process.GetProcessById((int)processId))
                {
                    if (!string.Equals(
                        process.ProcessName,
                        StringTable.GetExpectedProcessName(),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        diagnostics = StringTable.GetUnexpectedProcessDiagnostic();
                        return false;
                    }
                }
            }
            catch (ArgumentException)
            {
                diagnostics = StringTable.GetMissingTargetProcessDiagnostic();
                return false;
            }
            catch (InvalidOperationException)
            {
                diagnostics = StringTable.GetInaccessibleTargetProcessDiagnostic();
                return false;
            }
            return true;
        }

        private static object GetProperty(object instance, string propertyName)
        {
            // A null instance fails at GetType with NullReferenceException, which the public
            // methods' catch reports like any other failure.
            return instance.GetType().InvokeMember(
                propertyName,
                PropertyGet,
                null,
                instance,
                null,
                CultureInfo.InvariantCulture);
        }

        private static void SetProperty(object instance, string propertyName, object value)
        {
            instance.GetType().InvokeMember(
                propertyName,
                PropertySet,
                null,
                instance,
                new object[] { value },
                CultureInfo.InvariantCulture);
        }

        private static void InvokeMethod(
            object instance,
            string methodName,
            params object[] arguments)
        {
            instance.GetType().InvokeMember(
                methodName,
                MethodInvoke,
                null,
                instance,
                arguments,
                CultureInfo.InvariantCulture);
        }

        private static void ReleaseComObject(object value)
        {
            // Skips null and non-COM values, so the finally blocks can pass references that were
            // never assigned.
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }
            try
            {
                // FinalReleaseComObject drops the runtime callable wrapper's reference count to
                // zero. Errors are swallowed so cleanup cannot replace the result or diagnostics
                // already set.
                Marshal.FinalReleaseComObject(value);
            }
            catch
            {
            }
        }
    }
}
