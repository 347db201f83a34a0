using System.Runtime.Serialization;

namespace AionClientManager.Installing
{
    /// <summary>
    /// Represents the download/unpack/check status.
    /// </summary>
    [DataContract]
    internal class Progress
    {
        /// <summary>
        /// Gets or sets the percentage completed.
        /// </summary>
        [DataMember]
        public double Percent { get; set; }

        /// <summary>
        /// Gets or sets the speed of the download or unpacking/check proccess.
        /// </summary>
        [DataMember]
        public double Speed { get; set; }

        /// <summary>
        /// Initializes class with the specified progress percentage and speed.
        /// </summary>
        public Progress(double percent, double speed = 0)
        {
            // Percent is a 0 to 100 value, as the installer computes it.
            this.Percent = percent;
            // Speed is in bytes per second. It may be positive infinity when a step had nothing to
            // process.
            this.Speed = speed;
        }
    }
}
