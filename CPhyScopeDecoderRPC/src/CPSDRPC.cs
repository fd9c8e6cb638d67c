/*
 * Lists the integer command codes a client sends to the decoder and the state values a
 * CPSD_CPSDSTATE query returns. The command codes fall into blocks by hundreds: 1xx scope setup,
 * 2xx acquisition, 3xx video disassembly, 4xx config and trace files, and 5xx custom commands. The
 * state values 1 to 6 share no number with any command code.
 */
using System;

namespace CPhyScopeDecoderRPC
{
    /// <summary>
    /// Command codes sent to the decoder, and the decoder states that CPSD_CPSDSTATE returns.
    /// </summary>
    public static class CPSDRPC
    {
        // Scope setup
        public const int CPSD_FastAcq_Daisychain = 101;
        public const int CPSD_FastAcq_Samplerate = 102;
        public const int CPSD_FSdaisychainAcquired = 103;
        public const int CPSD_HorizScale = 104;
        public const int CPSD_QueryHorizScale = 105;
        public const int CPSD_AcquireMaxPoints = 106;
        public const int CPSD_QueryHorizWin = 107;
        public const int CPSD_QueryNumPts = 108;
        /// <summary>
        /// This code is out of sequence with 101 to 108, but it still sits in the 1xx scope setup
        /// block.
        /// </summary>
        public const int CPSD_QuerySamplerate = 177;

        // Acquisition
        public const int CPSD_ENABLE_ACQUIRE = 201;
        public const int CPSD_CPSDSTATE = 202;

        // Decoder states
        public const int CPSD_STATE_WAIT_ACQUIRE = 1;
        public const int CPSD_STATE_UPLOAD = 2;
        public const int CPSD_STATE_DISASM = 3;
        public const int CPSD_STATE_AVAIL = 4;
        public const int CPSD_STATE_ERROR_SCOPE = 5;
        public const int CPSD_STATE_ERROR_TIMEOUT = 6;

        // Video disassembly
        public const int CPSD_GET_NUM_FRAMES = 301;
        public const int CPSD_GET_NUM_PKTS = 302;
        public const int CPSD_GET_FRAME_HEADER = 303;
        public const int CPSD_SET_FRAME_EXPORT = 304;
        public const int CPSD_SET_MIN_PKT_ANALYZE = 305;
        public const int CPSD_GET_MODIFIED_FIRST_PKT = 306;
        public const int CPSD_SET_MIN_MAX_PKT_DISPLAY = 307;
        public const int CPSD_GET_PACKET_PARAM = 308;
        public const int CPSD_SET_MIN_PKT = 309;
        public const int CPSD_SET_FILTER = 310;
        public const int CPSD_GET_FILTER_NUM = 311;
        public const int CPSD_FILTER_EXPORT_CSV = 312;

        // Config and trace files
        public const int CPSD_CFG_SAVE = 401;
        public const int CPSD_CFG_LOAD = 402;
        public const int CPSD_TRACE_SAVE = 403;
        public const int CPSD_TRACE_LOAD = 404;

        // Custom commands
        public const int CS_SET_INT32 = 501;
        public const int CS_SET_INT64 = 502;
        public const int CS_SET_REAL64 = 503;
        public const int CS_GET_INT32 = 504;
        public const int CS_GET_INT64 = 505;
        public const int CS_FREQ = 506;
    }
}
