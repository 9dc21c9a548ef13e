using System.Linq;

//Enums from the LSL library (useful most of the time)
namespace LSL
{
    /// <summary>
    /// Values are bit flags and can be combined with OR; proc_ALL is 15.
    /// </summary>
    public enum processing_options_t : int
    {
        /** No automatic post-processing; return the ground-truth time stamps for manual
		 * post-processing. This is the default behavior of the inlet. */
	    proc_none			= 0,

        /** Perform automatic clock synchronization; equivalent to manually adding the
		 * time_correction() value to the received time stamps. */
	    proc_clocksync		= 1,

        /** Remove jitter from time stamps. NOTE: not yet implemented. This setting will have
		 * no effect on the data received from LSL. */
	    proc_dejitter		= 2,

        /** Force the time-stamp sequence to be strictly monotonically increasing, i.e.,
		 * no repeated time stamps. This setting will have no effect on the data received
		 * from LSL. */
	    proc_monotonize		= 4,

        /** Post-processing is thread-safe (same inlet can be read from by multiple threads);
		 * uses somewhat more CPU. */
        proc_threadsafe		= 8,

        /** The combination of all possible post-processing options. */
        proc_ALL			= 1|2|4|8,
    }
}

namespace Visualizer
{
    //Biquad filter types
    enum Filter_types
    {
        // 0: lowpass, 1: highpass, 2:bandpass, 3: notch (bandstop),
        // 4: peak, 5: lowshelf, 6: highshelf
        bq_type_lowpass = 0, bq_type_highpass, bq_type_bandpass, bq_type_notch,
        /// <summary>
        /// Values are implicit and must stay in the listed order, since the numbers 0 to 6 match
        /// the comment above.
        /// </summary>
        bq_type_peak, bq_type_lowshelf, bq_type_highshelf
    }

}
