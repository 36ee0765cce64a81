/*
 * Wraps native FidoAppletDLL and sigmalibrary exports through P/Invoke. The public wrappers turn
 * managed byte arrays into the buffer-and-length arguments the native calls expect. Each wrapper
 * takes an IntPtr session handle and passes it to the native side unchanged. Variable-sized
 * outputs use two steps: a size query writes a length into pointer-sized unmanaged memory, then a
 * second call fills an array of that length. Failures come back as null arrays or non-zero Int32
 * statuses.
 */
using System;
using System.Runtime.InteropServices;


namespace FidoManager.Provisioning
{
    public class FidoAppletWrapper
    {
        /// <summary>
        /// SendUAFCommand allocates this many bytes for every response and passes the number as the
        /// buffer capacity.
        /// </summary>
        private const Int32 MAX_FIDO_RESPONSE_SIZE = 7912;

        /// <summary>
        /// GetS1 passes no length to native code, so this fixed array size is all the room the
        /// native side gets.
        /// </summary>
        private const Int32 S1_LEN = 104;

        /// <summary>
        /// Fixed array size for GenerateInitialCounterBlob, which also passes no length.
        /// </summary>
        private const Int32 INITIAL_COUNTER_BLOB_LEN = 64;

        public const Int32 APPLET_ERROR_INVALID_TOKEN = 403;

        #region Private Member Functions

        /// <summary>
        /// The length argument points to unmanaged memory that the wrappers allocate, and the
        /// native side writes the required size there.
        /// </summary>
        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletGetSealedDataSize(IntPtr session,
                                                                  Byte[] m4, UInt32 m4_len,
                                                                  IntPtr sealed_data_len);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletProcessM4(IntPtr session,
                                                          Byte[] m4, UInt32 m4_len,
                                                          Byte[] sealed_data, IntPtr sealed_data_len);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletGetS1(IntPtr session, Byte[] s1);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletGetM3Size(IntPtr session,
                                                          Byte[] s2, UInt32 s2_len,
                                                          IntPtr m3_len);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletGetM3(IntPtr session,
                                                      Byte[] s2, UInt32 s2_len,
                                                      Byte[] m3, IntPtr m3_len);

        /// <summary>
        /// Returns an Int32 status, not a Boolean, and VerifySealedData passes this value straight
        /// through.
        /// </summary>
        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Int32 fidoAppletVerifySealedData(IntPtr session,
                                                               Byte[] appletSealedData, UInt32 sealed_data_len);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Boolean fidoAppletGenerateInitialCounterBlob(IntPtr session, Byte[] initial_counter_blob);

        [DllImport("FidoAppletDLL", CallingConvention = CallingConvention.Cdecl)]
        private extern static Int32 fidoAppletSendUAFCommand(IntPtr session,
                                                             Byte[] counter_blob, UInt32 counter_blob_len,
                                                             Byte[] uaf_command, UInt32 uaf_command_len,
                                                             Byte[] uaf_command_response, IntPtr uaf_command_response_len);

        #endregion

        #region Public Member Functions

        /// <summary>
        /// EntryPoint maps these PascalCase managed names to the lower-camel native export names.
        /// </summary>
        [DllImport("FidoAppletDLL", EntryPoint = "fidoAppletInit", CallingConvention = CallingConvention.Cdecl)]
        public extern static Boolean FidoAppletInit();

        [DllImport("FidoAppletDLL", EntryPoint = "fidoAppletDeInit", CallingConvention = CallingConvention.Cdecl)]
        public extern static void FidoAppletDeInit();

        [DllImport("FidoAppletDLL", EntryPoint = "fidoAppletOpenSession", CallingConvention = CallingConvention.Cdecl)]
        public extern static IntPtr FidoAppletOpenSession();

        [DllImport("FidoAppletDLL", EntryPoint = "fidoAppletCloseSession", CallingConvention = CallingConvention.Cdecl)]
        public extern static void FidoAppletCloseSession(IntPtr session);

        /// <summary>
        /// Exported from a separate native library, sigmalibrary, not from FidoAppletDLL.
        /// </summary>
        [DllImport("sigmalibrary", EntryPoint = "ProvisionEpid", CallingConvention = CallingConvention.Cdecl)]
        public extern static Int32 ProvisionEpid();

        #endregion

        #region Public Wrapper Functions

        /// <summary>
        /// Returns null for a null m4 or when either native call reports false. Exceptions are
        /// rethrown unchanged, and the finally block frees the length cell on every path.
        /// </summary>
        public static Byte[] ProcessM4ReturnSealedData(IntPtr session, Byte[] m4)
        {
            if (m4 == null)
            {
                return null;
            }

            // One pointer-sized cell that both native calls use as their length in-out parameter.
            IntPtr sealedDataLength = Marshal.AllocHGlobal(IntPtr.Size);

            try
            {
                // Zeroed so the size query never starts from leftover heap contents.
                Marshal.WriteIntPtr(sealedDataLength, new IntPtr(0));
                if (!fidoAppletGetSealedDataSize(session, m4, (UInt32)m4.Length, sealedDataLength))
                {
                    return null;
                }

                // The cast to Int32 uses the reported size, for example 300 gives a 300-byte
                // array. On a 64-bit process, a value outside the Int32 range makes the conversion
                // throw OverflowException.
                Byte[] sealedData = new Byte[(Int32)Marshal.ReadIntPtr(sealedDataLength)];
                // The same cell now carries the array capacity in. It is not read again after this
                // call, so the returned array keeps the size from the query.
                if (!fidoAppletProcessM4(session, m4, (UInt32)m4.Length, sealedData, sealedDataLength))
                {
                    return null;
                }

                return sealedData;
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(sealedDataLength);
            }
        }

        public static Byte[] GetS1(IntPtr session)
        {
            // Filled in place by native code. On failure the partly written array is dropped and
            // null is returned.
            Byte[] s1 = new Byte[S1_LEN];
            if (fidoAppletGetS1(session, s1))
            {
                return s1;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the same size-then-fill pattern and null rules as ProcessM4ReturnSealedData,
        /// here producing m3 from s2.
        /// </summary>
        public static Byte[] ProcessS2GetM3(IntPtr session, Byte[] s2)
        {
            if (s2 == null)
            {
                return null;
            }

            IntPtr m3Length = Marshal.AllocHGlobal(IntPtr.Size);

            try
            {
                // Cleared before the size query, as in ProcessM4ReturnSealedData.
                Marshal.WriteIntPtr(m3Length, IntPtr.Zero);
                if (!fidoAppletGetM3Size(session, s2, (UInt32)s2.Length, m3Length))
                {
                    return null;
                }

                // The m3 array length comes from the size query, and the conversion overflow rule
                // noted above applies here too.
                Byte[] m3 = new Byte[(Int32)Marshal.ReadIntPtr(m3Length)];
                if (!fidoAppletGetM3(session, s2, (UInt32)s2.Length, m3, m3Length))
                {
                    return null;
                }

                return m3;
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(m3Length);
            }
        }

        /// <summary>
        /// Returns -1 for null input without calling native code. Otherwise the native status is
        /// returned unchanged.
        /// </summary>
        public static Int32 VerifySealedData(IntPtr session, Byte[] appletSealedData)
        {
            if (appletSealedData == null)
            {
                return -1;
            }

            return fidoAppletVerifySealedData(session, appletSealedData, (UInt32)appletSealedData.Length);
        }

        public static Byte[] GenerateInitialCounterBlob(IntPtr session)
        {
            // The native call fills exactly this 64-byte array, and null is returned if it reports
            // failure.
            Byte[] blob = new Byte[INITIAL_COUNTER_BLOB_LEN];

            if (fidoAppletGenerateInitialCounterBlob(session, blob))
            {
                return blob;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 with a trimmed response on success. It returns -1 for a null command, or the
        /// native non-zero status with a null response. counterBlob is passed by ref but never
        /// reassigned here, and a null blob is sent with length 0.
        /// </summary>
        public static Int32 SendUAFCommand(IntPtr session, ref Byte[] counterBlob, Byte[] uafCommand, out Byte[] uafResponse)
        {
            if (uafCommand == null)
            {
                uafResponse = null;
                return -1;
            }

            IntPtr length = Marshal.AllocHGlobal(IntPtr.Size);
            // Scratch buffer of the maximum size. Only its first written bytes are copied out.
            Byte[] response = new Byte[MAX_FIDO_RESPONSE_SIZE];

            try
            {
                // Tells native code the buffer capacity before the call, and native code
                // overwrites it with the actual response length.
                Marshal.WriteIntPtr(length, new IntPtr(MAX_FIDO_RESPONSE_SIZE));
                Int32 status = -1;

                // A non-zero native status counts as failure.
                if ((status = fidoAppletSendUAFCommand(session,
                                                       counterBlob, (UInt32)(counterBlob == null ? 0 : counterBlob.Length),
                                                       uafCommand, (UInt32)uafCommand.Length,
                                                       response, length)) != 0)
                {
                    uafResponse = null;
                    return status;
                }

                // If native code writes 120, a 120-byte array receives the buffer's first 120
                // bytes. A length above 7912 would make Array.Copy throw ArgumentException.
                UInt32 uafResponseLength = (UInt32)(Int32)Marshal.ReadIntPtr(length);
                uafResponse = new Byte[uafResponseLength];
                Array.Copy(response, uafResponse, uafResponseLength);

                return 0;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs after the early return and after a rethrown exception as well.
                Marshal.FreeHGlobal(length);
            }
        }

        #endregion
    }
}
