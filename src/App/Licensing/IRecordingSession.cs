/*
 * Contract for a disposable recording session that records from a device at a given volume and
 * reports start, completion, errors and stop through callbacks. Callers can check Running and
 * LastRecordingPath, adjust mute and volume while it runs, and end it with StopRecording.
 */
using System;
using App.Controls;

namespace App.Licensing
{
    internal interface IRecordingSession : IDisposable
    {
        bool Running { get; }

        string LastRecordingPath { get; }

        void StartRecording(uint deviceId, int volume, TranscriptSource source, Action<string> onStarted, Action<string> onCompleted, Action<string> onError, Action onStopped);

        void SetMuted(bool muted);

        void SetVolume(int volume);

        void StopRecording();
    }
}
