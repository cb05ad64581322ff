/*
 * Wraps a result block held in native memory as a pointer and byte length. It copies those bytes
 * into a managed array to read them through a UTF-16 BinaryReader, and hands a pointer to the
 * struct itself to native code to release the block.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Constant;
using Selvano.WebServices.BaseInterface.Model;
using Selvano.WebServices.BaseInterface.Objects;
using System.Runtime.Remoting;

namespace Selvano.WebServices
{
    struct DTResult
    {
        /// <summary>
        /// Native buffer that FreeExternalResources releases; it is only read here.
        /// </summary>
        private readonly unsafe byte* xResult;
        private readonly int iResultLength;

        /// <summary>
        /// Copies whole 4-byte words first and then the leftover bytes; for count 10 that is 2 int
        /// copies and 2 single-byte copies. A zero count returns an empty array.
        /// </summary>
        private static unsafe byte[] CreateByteArrayFromByteBlob(byte* pSrc, int count)
        {
            if (pSrc == null)
            {
                throw new ArgumentException("pSrc is null");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            byte[] buffer = new byte[count];
            fixed (byte* pDst = buffer)
            {
                byte* pSource = pSrc;
                byte* pTarget = pDst;
                for (int i = 0; i < (count / 4); i++)
                {
                    *((int*)pTarget) = *((int*)pSource);
                    pTarget += 4;
                    pSource += 4;
                }
                for (int i = 0; i < (count % 4); i++)
                {
                    *pTarget = *pSource;
                    pTarget++;
                    pSource++;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Each call allocates a fresh managed copy, so the reader stays valid after
        /// FreeExternalResources.
        /// </summary>
        public unsafe BinaryReader GetReader()
        {            
            byte[] xResultBytes = DTResult.CreateByteArrayFromByteBlob(this.xResult, this.iResultLength);
            MemoryStream ms = new MemoryStream(xResultBytes, 0, this.iResultLength);
            BinaryReader tr = new BinaryReader(ms, Encoding.Unicode);
            return tr;
        }

        public unsafe void FreeExternalResources()
        {
            if (this.iResultLength == 0)
                return;
               
            // The native call receives the address of this struct, so the field order here is the
            // layout it reads.
            fixed (DTResult* me = &this)
            {
                // Any code other than NoError becomes a critical exception.
                if ((ErrorCode)UnsafeNativeMethods.iFreeResult_Unsafe(me) != ErrorCode.NoError)
                    throw SelvanoException.Make(ExceptionSeverity.Critical, ExceptionModule.WasCore, "Error in freeing external resources.");

            }
        }

        /// <summary>
        /// A zero or negative length yields an empty string without touching the native pointer.
        /// </summary>
        public string ReadSimpleStringResult()
        {
            if (iResultLength > 0)
            {
                BinaryReader binaryReader = GetReader();
                return new string(binaryReader.ReadChars(iResultLength));
            }
            return string.Empty;
        }
    }
}
