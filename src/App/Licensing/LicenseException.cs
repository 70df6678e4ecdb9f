/*
 * Declares the licensing exception and two plain result holders. LicenseException always carries
 * one message, from Whisper.Localizer.Translate with two StringTable arguments, and accepts no
 * details from callers. LicenseInfo collects a state, days remaining, an optional UTC end time,
 * detail text, owner email and a machine number, and derives CanDictate from the state alone.
 * ActivationResult reports success, a message and whether a two-factor step is needed.
 */
using System;
using Strings;

namespace App.Licensing {

    internal sealed class LicenseException : InvalidOperationException {

        /// <summary>
        /// Deriving from InvalidOperationException means handlers that catch that base type also
        /// catch this one.
        /// </summary>
        public LicenseException() : base(Whisper.Localizer.Translate(StringTable.JV(), StringTable.mO())) {
        }
    }

    internal sealed class LicenseInfo {
        private SessionEvent state;
        private int daysRemaining;
        /// <summary>
        /// Nullable, so null can mean no end time was set.
        /// </summary>
        private DateTime? validUntilUtc;
        private string detail;
        private string ownerEmail;
        private int machineNumber;

        public SessionEvent State {
            get { return state; }
            set { state = value; }
        }

        public int DaysRemaining {
            get { return daysRemaining; }
            set { daysRemaining = value; }
        }

        public DateTime? ValidUntilUtc {
            get { return validUntilUtc; }
            set { validUntilUtc = value; }
        }

        public string Detail {
            get { return detail; }
            set { detail = value; }
        }

        public string OwnerEmail {
            get { return ownerEmail; }
            set { ownerEmail = value; }
        }

        public int MachineNumber {
            get { return machineNumber; }
            set { machineNumber = value; }
        }

        /// <summary>
        /// Only Event1 and Event2 allow dictation; days remaining and the end time play no part
        /// here.
        /// </summary>
        public bool CanDictate {
            get { return State == SessionEvent.Event1 || State == SessionEvent.Event2; }
        }
    }

    internal sealed class ActivationResult {
        private bool success;
        private string message;
        private bool requiresTwoFactor;

        public bool Success {
            get { return success; }
            set { success = value; }
        }

        public string Message {
            get { return message; }
            set { message = value; }
        }

        public bool RequiresTwoFactor {
            get { return requiresTwoFactor; }
            set { requiresTwoFactor = value; }
        }
    }
}
