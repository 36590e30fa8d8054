/*
 * Exception that carries a CMF30_RESULT code from the BHMCMF library next to the usual message and
 * inner exception. Constructors without a result leave the code at the enum's default value, while
 * the result-taking ones chain to them and then set it. For serialization the code is stored as a
 * uint under the key CMF30Result and restored by the private deserialization constructor.
 */
using System;

namespace CALDANIX
{
    [Serializable()]
    public class BHMCMFException : System.ApplicationException, System.Runtime.Serialization.ISerializable
    {

        /// <summary>
        /// Результат исполнения библиотеки BHMCMF.
        /// </summary>
        protected CMF30_RESULT CMF30Result;

        public BHMCMFException() : base() { }
        public BHMCMFException(string message) : base(message) { }
        public BHMCMFException(string message, Exception interException) : base(message, interException) { }
        public override string Message
        {
            get
            {
                return base.Message;
            }
        }

        public BHMCMFException(CMF30_RESULT result) : this()
        {
            this.CMF30Result = result;
        }
        public BHMCMFException(string message, CMF30_RESULT result) : this(message)
        {
            this.CMF30Result = result;
        }
        public BHMCMFException(string message, CMF30_RESULT result, Exception innerException) : this(message, innerException)
        {
            this.CMF30Result = result;
        }
        public CMF30_RESULT BHMCMFResult
        {
            get
            {
                return this.CMF30Result;
            }
        }
        /// <summary>
        /// Called by the runtime when deserializing; GetUInt32 throws if the CMF30Result entry is
        /// missing, so the data must have been written by GetObjectData below.
        /// </summary>
        private BHMCMFException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            this.CMF30Result = (CMF30_RESULT)info.GetUInt32("CMF30Result");
        }
        /// <summary>
        /// Explicit interface implementation: the code is added as a uint, then the base class
        /// stores the message and inner exception.
        /// </summary>
        void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("CMF30Result", (uint)this.CMF30Result);
            base.GetObjectData(info, context);
        }
    }
}
