/*
 * Wraps the native PaymentAppletDLL exports, plus ProvisionEpid from sigmalibrary, behind static
 * methods that return managed byte arrays, or null on failure. Each wrapper takes an IntPtr
 * session from PaymentAppletOpenSession and neither opens nor closes it. Fixed-size outputs go
 * into arrays sized by the constants below. For variable-size outputs, ProcessM4ReturnSealedData
 * and ProcessS2GetM3 first query the size through a heap-allocated size cell and then fill an
 * array of exactly that length. GetAssertion instead fills a MAX_ASSERTION_SIZE buffer and copies
 * out the reported length.
 */
using System;
using System.Runtime.InteropServices;

namespace ProviderManager
{
    class PaymentAppletWrapper
    {
        /// <summary>
        /// Capacity of the scratch buffer GetAssertion passes to the native call; the native side
        /// is told this size and writes back the actual length.
        /// </summary>
        private const int MAX_ASSERTION_SIZE = 4096;
        /// <summary>
        /// NONCE_SIZE, S1_LEN, DEVICE_INFO_LEN, SECURITY_LEVEL_LEN and CERT_EXPIRATION_LEN are the
        /// exact sizes of the fixed output buffers. The native calls get no length for those
        /// buffers, so each must be at least as large as what the native side writes.
        /// </summary>
        private const int NONCE_SIZE = 32;
        private const int S1_LEN = 104;
        private const int DEVICE_INFO_LEN = 80;
        private const int SECURITY_LEVEL_LEN = 1;
        private const int CERT_EXPIRATION_LEN = 13;

        #region DLL Functions

        // Payment Applet DLL calls
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletInit")]
        public static extern Boolean PaymentAppletInit();

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletDeInit")]
        public static extern void PaymentAppletDeInit();

        /// <summary>
        /// Returns the native session pointer that every wrapper below takes;
        /// PaymentAppletCloseSession releases it.
        /// </summary>
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletOpenSession")]
        public static extern IntPtr PaymentAppletOpenSession();

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletCloseSession")]
        public static extern void PaymentAppletCloseSession(IntPtr session);

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetNonce")]
        private static extern Boolean PaymentAppletGetNonce(
                    IntPtr session, //in session_t*
                    byte[] nonce); //in byte*

        /// <summary>
        /// Each input buffer is passed with its length as UInt32; aux_data may be null with a
        /// length of 0.
        /// </summary>
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetAssertion")]
        private static extern Boolean PaymentAppletGetAssertion(
                    IntPtr session,
                    byte[] input_blob,
                    UInt32 input_blob_len,
                    byte[] aae_signature,
                    UInt32 aae_signature_len,
                    byte[] aae_cert,
                    UInt32 aae_cert_len,
                    byte[] aux_data,
                    UInt32 aux_data_len,
                    byte[] applet_sealed_data,
                    UInt32 applet_sealed_data_len,
                    byte[] assertion,
                    IntPtr assertion_len);

        /// <summary>
        /// First half of the two-call pattern in ProcessM4ReturnSealedData: this call only reports
        /// the size, and PaymentAppletProcessM4 then writes into a buffer of that size.
        /// </summary>
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetSealedDataSize")]
        private static extern Boolean PaymentAppletGetSealedDataSize(
                    IntPtr session, //in session_t*
                    byte[] m4, //in byte*
                    UInt32 m4_len, //in size_t
                    IntPtr sealed_data_len); //in out size_t*

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletProcessM4")]
        private static extern Boolean PaymentAppletProcessM4(
                    IntPtr session, //in session_t*
                    byte[] m4, //in byte*
                    UInt32 m4_len, //in size_t
                    byte[] sealed_data, //out byte*
                    IntPtr sealed_data_len); //in out size_t*

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetS1")]
        private static extern Boolean PaymentAppletGetS1(
                    IntPtr session, //in session_t*
                    byte[] s1); //out byte*

        /// <summary>
        /// Size query for ProcessS2GetM3, paired with PaymentAppletGetM3 the same way as the
        /// sealed-data calls above.
        /// </summary>
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetM3Size")]
        private static extern Boolean PaymentAppletGetM3Size(
                    IntPtr session, //in session_t*
                    byte[] s2, //in byte*
                    UInt32 s2_len, //in size_t
                    IntPtr m3_len); //in out size_t*

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetM3")]
        private static extern Boolean PaymentAppletGetM3(
                    IntPtr session, //in session_t*
                    byte[] s2, //in byte*
                    UInt32 s2_len, //in size_t
                    byte[] m3, //out byte*
                    IntPtr m3_len); //in out size_t*

        /// <summary>
        /// This and the two getters after it read values from the given sealed data into fixed-size
        /// output buffers that have no length argument.
        /// </summary>
        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetDeviceInfo")]
        private static extern Boolean PaymentAppletGetDeviceInfo(
                    IntPtr session, //in session_t*
                    byte[] applet_sealed_data, //in byte*
                    UInt32 sealed_data_len, //in size_t
                    byte[] device_info); //out byte*

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetSecurityLevel")]
        private static extern Boolean PaymentAppletGetSecurityLevel(
                    IntPtr session, //in session_t*
                    byte[] applet_sealed_data, //in byte*
                    UInt32 sealed_data_len, //in size_t
                    byte[] security_level); //out byte*

        [DllImport("PaymentAppletDLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "paymentAppletGetCertExpirationDate")]
        private static extern Boolean PaymentAppletGetCertExpirationDate(
                    IntPtr session, //in session_t*
                    byte[] applet_sealed_data, //in byte*
                    UInt32 sealed_data_len, //in size_t
                    byte[] cert_expiration_date); //out byte*

        /// <summary>
        /// Lives in a separate native library; its Int32 result is returned to the caller
        /// unchanged.
        /// </summary>
        [DllImport("sigmalibrary", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ProvisionEpid")]
        public static extern Int32 ProvisionEpid();
        #endregion

        #region Wrap DLL calls
        /// <summary>
        /// Returns null without calling native code when any required input is null; only aux_data
        /// is optional.
        /// </summary>
        public static byte[] GetAssertion(IntPtr session, byte[] input_blob, byte[] aae_signature, byte[] aae_cert, byte[] aux_data, byte[] applet_sealed_data)
        {
            if (input_blob == null || aae_signature == null || aae_cert == null || applet_sealed_data == null)
            {
                return null;
            }

            byte[] assertion;
            // One pointer-sized cell serves as the native in/out size argument. It is freed in
            // finally on every exit path, including the early returns.
            IntPtr pAssertion_sz = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                UInt32 auxdata_len = 0;
                if (aux_data != null)
                {
                    auxdata_len = (uint)aux_data.Length;
                }

                byte[] temp_assertion = new byte[MAX_ASSERTION_SIZE];

                // The size is set by the caller (in this case the PaymentAppletWrapper) The value passed is the current size of the temp_assertion buffer.
                // On success, the size of the assertion is returned.
                Marshal.WriteIntPtr(pAssertion_sz, (IntPtr)MAX_ASSERTION_SIZE);

                Boolean res = PaymentAppletGetAssertion(session,
                                                        input_blob, (uint)input_blob.Length,
                                                        aae_signature, (uint)aae_signature.Length,
                                                        aae_cert, (uint)aae_cert.Length,
                                                        aux_data, auxdata_len,
                                                        applet_sealed_data, (uint)applet_sealed_data.Length,
                                                        temp_assertion, pAssertion_sz);
                if (res == false)
                {
                    return null;
                }

                // Reads back the length the native call wrote; a written value of 512 yields a
                // 512-byte array copied from the front of temp_assertion.
                Int32 assertion_size = Marshal.ReadIntPtr(pAssertion_sz).ToInt32();
                assertion = new byte[assertion_size];
                Array.Copy(temp_assertion, assertion, assertion.Length);
                return assertion;
            }
            catch
            {
                // The catch only rethrows, so exceptions still propagate and finally still frees
                // the size cell.
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pAssertion_sz);
            }
        }

        /// <summary>
        /// Fills a NONCE_SIZE buffer, or returns null when the native call reports false.
        /// </summary>
        public static byte[] GetNonce(IntPtr session)
        {
            byte[] nonce = new byte[NONCE_SIZE];

            if (PaymentAppletGetNonce(session, nonce))
                return nonce;

            return null;
        }

        /// <summary>
        /// Returns null for a null m4 or when either native call fails. The size cell starts at 0
        /// and the size call writes the needed length, for example 512. A 512-byte array is then
        /// allocated, and the same cell, still holding 512, tells PaymentAppletProcessM4 the buffer
        /// capacity.
        /// </summary>
        public static byte[] ProcessM4ReturnSealedData(IntPtr session, byte[] m4)
        {
            if (m4 == null)
            {
                return null;
            }
            byte[] sealed_data;
            IntPtr pSealed_data_len = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(pSealed_data_len, (IntPtr)0); // 0 will return size of sealed_data
                Boolean res = PaymentAppletGetSealedDataSize(session, m4, (uint)m4.Length, pSealed_data_len);
                if (res == false)
                {
                    return null;
                }

                Int32 sealed_data_len = Marshal.ReadIntPtr(pSealed_data_len).ToInt32();
                sealed_data = new byte[sealed_data_len];
                res = PaymentAppletProcessM4(session, m4, (uint)m4.Length, sealed_data, pSealed_data_len);
                if (res == false)
                {
                    return null;
                }

                return sealed_data;
            }
            catch
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(pSealed_data_len);
            }
        }

        public static byte[] GetS1(IntPtr session)
        {
            byte[] s1 = new byte[S1_LEN];

            if (PaymentAppletGetS1(session, s1))
                return s1;

            return null;
        }

        /// <summary>
        /// Same size-then-fill pattern as ProcessM4ReturnSealedData, using PaymentAppletGetM3Size
        /// and PaymentAppletGetM3; a null s2 or either failure gives null.
        /// </summary>
        public static byte[] ProcessS2GetM3(IntPtr session, byte[] s2)
        {
            if (s2 == null)
            {
                return null;
            }

            byte[] m3;
            IntPtr pM3_len = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(pM3_len, (IntPtr)0); // 0 will return size of m3
                Boolean res = PaymentAppletGetM3Size(session, s2, (uint)s2.Length, pM3_len);
                if (res == false)
                {
                    return null;
                }

                Int32 m3_size = Marshal.ReadIntPtr(pM3_len).ToInt32();
                m3 = new byte[m3_size];
                res = PaymentAppletGetM3(session, s2, (uint)s2.Length, m3, pM3_len);
                if (res == false)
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
                Marshal.FreeHGlobal(pM3_len);
            }
        }

        /// <summary>
        /// Null sealed data returns null without a native call; on success the result is
        /// DEVICE_INFO_LEN bytes.
        /// </summary>
        public static byte[] GetDeviceInfo(IntPtr session, byte[] appletSealedData)
        {
            if (appletSealedData == null)
                return null;

            byte[] device_info = new byte[DEVICE_INFO_LEN];

            if (PaymentAppletGetDeviceInfo(session, appletSealedData, (uint)appletSealedData.Length, device_info))
                return device_info;

            return null;
        }

        /// <summary>
        /// Returns a one-element array holding the security level byte, or null.
        /// </summary>
        public static byte[] GetSecurityLevel(IntPtr session, byte[] appletSealedData)
        {
            if (appletSealedData == null)
                return null;

            byte[] security_level = new byte[SECURITY_LEVEL_LEN];

            if (PaymentAppletGetSecurityLevel(session, appletSealedData, (uint)appletSealedData.Length, security_level))
                return security_level;

            return null;
        }

        /// <summary>
        /// Returns the CERT_EXPIRATION_LEN raw bytes as the native call wrote them, or null;
        /// nothing is decoded here.
        /// </summary>
        public static byte[] GetCertExpirationDate(IntPtr session, byte[] appletSealedData)
        {
            if (appletSealedData == null)
                return null;

            byte[] cert_expiration_date = new byte[CERT_EXPIRATION_LEN];

            if (PaymentAppletGetCertExpirationDate(session, appletSealedData, (uint)appletSealedData.Length, cert_expiration_date))
                return cert_expiration_date;

            return null;
        }

        #endregion
    }
}
