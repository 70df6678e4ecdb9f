namespace App
{
    /// <summary>
    /// One wave-in capture device as listed by WaveInRecorder.GetInputDevices.
    /// </summary>
    internal sealed class AudioDevice
    {
        public AudioDevice(uint id, string name, bool isDefault)
        {
            Id = id;
            Name = name;
            IsDefault = isDefault;
        }

        public uint Id { get; private set; }
        public string Name { get; private set; }
        public bool IsDefault { get; private set; }
    }
}
