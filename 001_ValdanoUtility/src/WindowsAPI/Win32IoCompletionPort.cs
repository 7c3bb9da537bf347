/*
 * Wraps a Win32 I/O completion port that is bound to one file handle and carries a fixed
 * completion key. The constructor creates the port and throws if the file handle or the returned
 * port handle is zero or -1. An explicit Dispose first posts a zero-byte packet keyed with
 * CompletionKeyExit, which lets a thread blocked in GetQueuedCompletionStatus on PortHandle leave
 * its loop. It then closes the port.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Valdano.Utility.Log;

namespace Valdano.Utility.WindowsAPI {
    public class Win32IoCompletionPort : IDisposable {
        /// <summary>
        /// A dequeued packet with key 2 cannot be told apart from this exit signal, so a
        /// completionKey of 2 collides with it.
        /// </summary>
        public static IntPtr CompletionKeyExit = new IntPtr( 2 ); //force an exit of any GetQueued...loops



        private uint _completionKey;
        private bool _alreadyDisposed;
        private IntPtr _portHandle = IntPtr.Zero;

        public Win32IoCompletionPort( IntPtr fileHandle, uint completionKey ) {
            if( fileHandle == IntPtr.Zero || fileHandle == Kernel32.InvalidHandle ){
                throw new ArgumentException( "fileHandle must be valid" );
            }
            _completionKey = completionKey;
            // Passing IntPtr.Zero creates a new port instead of joining an existing one. A
            // concurrency of 0 lets the system allow as many running threads as there are
            // processors.
            _portHandle = Kernel32.CreateIoCompletionPort( fileHandle, IntPtr.Zero, completionKey, 0 );
            if( _portHandle == IntPtr.Zero || _portHandle == Kernel32.InvalidHandle ){
                throw new System.Exception( "Recieved an invalid port handle" );
            }
        }

        ~Win32IoCompletionPort() {
            Dispose( false );
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        #endregion

        protected virtual void Dispose( bool isDisposing ) {
            if( _alreadyDisposed ) return;
            // Only Dispose(true) posts the exit packet and closes the handle. The finalizer path
            // just sets the flag.
            if( isDisposing && _portHandle != IntPtr.Zero ){
                NativeOverlapped lpOverlap = new NativeOverlapped();
                GCHandle pOverlap = new GCHandle();
                try{
                    // Pinning the boxed struct gives the exit packet a non-null overlapped
                    // pointer. The pin is released as soon as the post returns.
                    pOverlap = GCHandle.Alloc( lpOverlap, GCHandleType.Pinned );
                    if( !Kernel32.PostQueuedCompletionStatus( _portHandle, 0, CompletionKeyExit, pOverlap.AddrOfPinnedObject() ) )
                        throw new Exception( "Win32IoCompletionPort.Dispose has failed" );
                }
                catch( Exception ex ){
                    Logging.Add( ex );
                }
                finally{
                    if( pOverlap.IsAllocated ){
                        pOverlap.Free();
                    }

                    if( _portHandle != IntPtr.Zero )
                        Kernel32.CloseHandle( _portHandle );
                    _portHandle = IntPtr.Zero;
                }
            }
            // The flag is set on both paths, so any later Dispose call returns at once.
            _alreadyDisposed = true;
        }

        public Boolean IsOpen {
            get {
                if( _portHandle == IntPtr.Zero || _portHandle == Kernel32.InvalidHandle ) return false;
                return true;
            }
        }

        public UInt32 CompletionKey {
            get{ return _completionKey; }
        }

        public IntPtr PortHandle {
            get{ return _portHandle; }
        }

    }
}
