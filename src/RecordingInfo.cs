using System;

namespace OBSController
{
    /// <summary>
    /// Informations du dernier enregistrement (lastrecording.json)
    /// </summary>
    public class RecordingInfo
    {
        public string Mp4FilePath { get; set; }
        public int SessionId { get; set; }
        public int DayNumber { get; set; }
        public DateTime RecordingDate { get; set; }
    }
}
