namespace KasaLib
{
    /// <summary>
    /// Decrypted reply of a KLAP request, holding the members that GetStatus reads.
    /// </summary>
    public class Device
    {
        public Result? result { get; set; }
        public class Result
        {
            public Response[]? responses { get; set; }
        }
        public class Response
        {
            public string? method { get; set; }
            public ResponseResult? result { get; set; }
        }
        /// <summary>
        /// Readings are whole milli-units: milli-volts, milli-amperes and milli-watts.
        /// </summary>
        public class ResponseResult
        {
            public bool device_on { get; set; }
            public int voltage_mv { get; set; }
            public int current_ma { get; set; }
            public int power_mw { get; set; }
        }
    }
}
