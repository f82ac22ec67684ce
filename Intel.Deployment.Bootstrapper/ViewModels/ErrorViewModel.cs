/*
 * Turns a numeric error code into the message for the result page. Setting ErrorCode, including
 * through the constructor, triggers OnErrorCodeChanged. The lookup tries resource strings keyed by
 * the full code, then resource strings keyed by its low 16 bits, then the system text for that low
 * value, and finally a generic unknown message. The chosen text is prefixed with the code as eight
 * hex digits. If any step fails, a hard-coded English text is used instead.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class ErrorViewModel : ResultViewModel
    {
        public static readonly DependencyProperty ErrorCodeProperty = DO.DependencyPropertyRegister<ErrorViewModel, int>("ErrorCode", 0,
            o => o.OnErrorCodeChanged);

        public ErrorViewModel()
        {
        }

        public ErrorViewModel(int errorCode)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode
        {
            get { return this.GetValueThreadSafe(ErrorCodeProperty); }
            set { this.SetValueThreadSafe(ErrorCodeProperty, value); }
        }

        protected virtual void OnErrorCodeChanged(int errorCode)
        {
            Message = GetErrorMessage(errorCode);
        }

        protected virtual string GetErrorMessage(int errorCode)
        {
            string message;
            // Keeps the low word. Example: 0x80070005 becomes 5, so a Win32 code wrapped in an
            // HRESULT can still find the plain Win32 text.
            int win32ErrorCode = errorCode & 0x0000ffff;
            try
            {
                message = GetErrorMessageResourceString(errorCode) ??
                          GetErrorMessageResourceString(win32ErrorCode) ??
                          win32ErrorCode.ToWin32ErrorMessage() ??
                          Resource.ErrorMessage_Unknown;

                // FormatErrorMessage returns null for blank text; the blank check below catches
                // that case.
                message = FormatErrorMessage(errorCode, message);

            }
            catch (Exception e)
            {
                Log.WriteException("Unable to retrieve error message. Error code: 0x{0:X8}", errorCode);
                Log.WriteException(e);

                // Reading the resource can itself throw, so this fallback has its own try block.
                try
                {
                    // If we can't get the unknown message from the resource file there's nothing we can do
                    message = Resource.ErrorMessage_Unknown;
                }
                catch
                {
                    message = null;
                }
            }

            // Covers a null resource and a blank formatted result; the literal text guarantees the
            // returned message is not empty.
            if (String.IsNullOrWhiteSpace(message))
            {
                message = FormatErrorMessage(errorCode, "Unknown error.");
                Log.WriteException("The \"Unknown error.\" message is missing from the build.");
            }

            return message;
        }

        protected virtual string GetErrorMessageResourceString(int errorCode)
        {
            const string decimalFormat = "ErrorMessage_{0}";

            string hexadecimalWithPrefixFormat = "ErrorMessage_0x{0:X}";

            // X8 includes leading zeros.
            string hexadecimalWithPrefixAndLeadingZerosFormat = "ErrorMessage_0x{0:X8}";


            // All three keys are read on every call. Example for 5: "ErrorMessage_5",
            // "ErrorMessage_0x5" and "ErrorMessage_0x00000005"; the decimal key wins, then the
            // short hex key, then the padded one. A negative code produces a negative decimal key.
            string message = ResourceStrings.GetString(String.Format(decimalFormat, errorCode));
            string hex = ResourceStrings.GetString(String.Format(hexadecimalWithPrefixFormat, errorCode));
            string hexZeros = ResourceStrings.GetString(String.Format(hexadecimalWithPrefixAndLeadingZerosFormat, errorCode));


            if ( message == null)
            {
                message = hex ?? hexZeros;
            }
            return message;
        }

        protected virtual string FormatErrorMessage(int errorCode, string errorMessage)
        {
            if (String.IsNullOrWhiteSpace(errorMessage))
            {
                return null;
            }

            // Example: 5 with "Access is denied." becomes "0x00000005 Access is denied."
            return String.Format("0x{0:X8} {1}", errorCode, errorMessage);
        }
    }
}
