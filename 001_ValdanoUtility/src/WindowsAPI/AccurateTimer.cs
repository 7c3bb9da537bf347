/*
 * Measures elapsed wall time in milliseconds from the multimedia tick counter. The static
 * constructor asks the OS for 1 ms timer resolution once, before any instance exists. Each
 * instance keeps one start tick, taken at construction and retaken by StartTimer. Duration,
 * TimeElapsed and HasTimerElapsed all read the gap between that tick and now.
 */
using System;
using System.Runtime.InteropServices;
using Valdano.Utility.WindowsAPI;

namespace Valdano.Utility.WindowsAPI {
    //furtherinfo on high performance timers
    //http://www.ngohq.com/graphics/18936-high-performance-timer.html
    //http://www.codeproject.com/Articles/2635/HighPerformance-Timing-Part-
    //http://support.microsoft.com/default.aspx?scid=KB;EN-US;Q172338
    //http://www.pinvoke.net/default.aspx/winmm.timeGetTime
    public class AccurateTimer {
        private uint _startTime;

        public System.TimeSpan TimeElapsed{ get{ return new System.TimeSpan( 0, 0, 0, 0, Duration ); }}

        public AccurateTimer() {
            StartTimer(); //start it off on construction
        }

        static AccurateTimer() {
            MM_BeginPeriod( 1 ); //how many ms of accuracy to request from OS
        }


        /// <summary>
        /// Subtracting as uint wraps modulo 2^32, so a counter that wrapped since the start still
        /// gives the true gap: start 4294967290 and now 10 gives 16.
        /// </summary>
        private int Duration{ get{ return (int) ( MM_GetTime() - _startTime ); }}

        [DllImport( "winmm.dll", EntryPoint = "timeGetTime" )]
        public static extern uint MM_GetTime();

        [DllImport( "winmm.dll", EntryPoint = "timeBeginPeriod" )]
        public static extern uint MM_BeginPeriod( uint uMilliseconds );

        public void StartTimer() {
            _startTime = MM_GetTime();
        }

        /// <summary>
        /// The comparison is strict, so with 100 this returns true only from 101 ms on.
        /// </summary>
        public bool HasTimerElapsed( int milliSeconds ) {
            return Duration > milliSeconds;
        }
    }
}
