/*
 * Lets a managed COM-visible object hand its marshaling to the system free-threaded marshaler. The
 * first call through Marshaler creates that marshaler with this object as the aggregating outer,
 * wraps it as IComHandle and caches it. Every IComHandle method then forwards its arguments and
 * HRESULT to the cached wrapper unchanged.
 */
using System;
using System.Runtime.InteropServices;
using Activity;

namespace Codec
{
    /// <summary>
    /// Base for COM-visible objects that aggregate the system free-threaded marshaler,
    /// so they can be called from any apartment without proxies.
    /// </summary>
    internal abstract class FreeThreadedMarshalerBase : IComHandle
    {
        private IComHandle? freeThreadedMarshaler;

        [DllImport("ole32.dll", EntryPoint = "CoCreateFreeThreadedMarshaler")]
        private static extern int CoCreateFreeThreadedMarshaler(nint outer, out nint marshaler);

        /// <summary>
        /// Created on the first forwarded call rather than in the constructor, then reused by every
        /// later call.
        /// </summary>
        private IComHandle Marshaler => freeThreadedMarshaler ??= CreateMarshaler();

        private IComHandle CreateMarshaler()
        {
            // GetIUnknownForObject adds a reference, so the outer finally releases it once the
            // pointer has been passed in.
            nint outer = Marshal.GetIUnknownForObject(this);
            try
            {
                nint marshaler;
                // A failing HRESULT throws here, so nothing is cached and the next access through
                // Marshaler tries again.
                Marshal.ThrowExceptionForHR(CoCreateFreeThreadedMarshaler(outer, out marshaler));
                try
                {
                    return (IComHandle)Marshal.GetObjectForIUnknown(marshaler);
                }
                finally
                {
                    // The runtime wrapper holds its own reference, so the one returned through the
                    // out parameter is released to keep the count balanced.
                    Marshal.Release(marshaler);
                }
            }
            finally
            {
                Marshal.Release(outer);
            }
        }

        public int Negotiate(ref Guid riid, nint pv, int destContext, nint destContextPtr, int flags, out Guid clsid)
        {
            return Marshaler.Negotiate(ref riid, pv, destContext, destContextPtr, flags, out clsid);
        }

        public int NegotiateStatus(ref Guid riid, nint pv, int destContext, nint destContextPtr, int flags, out int size)
        {
            return Marshaler.NegotiateStatus(ref riid, pv, destContext, destContextPtr, flags, out size);
        }

        public int Dispatch(nint stream, ref Guid riid, nint pv, int destContext, nint destContextPtr, int flags)
        {
            return Marshaler.Dispatch(stream, ref riid, pv, destContext, destContextPtr, flags);
        }

        public int ResolveInterface(nint stream, ref Guid riid, out nint ppv)
        {
            return Marshaler.ResolveInterface(stream, ref riid, out ppv);
        }

        public int ReleaseHandle(nint stream)
        {
            return Marshaler.ReleaseHandle(stream);
        }

        public int SetFlags(int reserved)
        {
            return Marshaler.SetFlags(reserved);
        }
    }
}
