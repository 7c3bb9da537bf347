/*
 * Exposes firmware flashing as a replicated object with five state properties and three
 * operations. Each property reads and writes the base class's property store through GetProperty
 * and SetProperty, keyed by a member of FirmwareFlashWrapperProperty. Each operation forwards to
 * Invoke, keyed by a member of FirmwareFlashWrapperMethod. The setters are protected internal, so
 * only this assembly or a subclass can change the state.
 */
using System;
using System.ComponentModel;
using Valdano.Replication;

namespace Valdano.Wireless.API.Ultrawideband.Classes
{
    [ReplicationClientItem]
    [ReplicationItem("797E307B-BBA1-4c6f-8F51-9D44D8F3DA55")]
    public class FirmwareFlashWrapper : ReplicationBase
    {
        /// <summary>
        /// Each member keys exactly one property below; the explicit values fix each key no matter
        /// how the members are ordered.
        /// </summary>
        [ReplicationIdentifier("B44F3157-9C10-4f39-B3D4-E6225959AFA1")]
        public enum FirmwareFlashWrapperProperty
        {
            Event = 0,
            Progress = 1,
            FirmwareVersion = 2,
            FirmwareDate = 3,
            FirmwareResult = 4
        }

        /// <summary>
        /// These values follow the listed order, not the order of the methods in the class:
        /// VerifyFirmware is declared first in the class but has the value 1.
        /// </summary>
        [ReplicationIdentifier("669B002B-4F80-42b5-8E15-51D5CD2E1786")]
        public enum FirmwareFlashWrapperMethod
        {
            StartFlashProccess = 0,
            VerifyFirmware = 1,
            EndFlashProccess = 2
        }

        /// <summary>
        /// The internal constructor means code outside this assembly cannot create instances
        /// directly.
        /// </summary>
        internal FirmwareFlashWrapper()
            : base()
        {
        }

        [ReplicationProperty(FirmwareFlashWrapperProperty.Event)]
        public FirmwareFlashEvent Event
        {
            get { return GetProperty<FirmwareFlashEvent>(FirmwareFlashWrapperProperty.Event); }
            protected internal set { SetProperty<FirmwareFlashEvent>(FirmwareFlashWrapperProperty.Event, value); }
        }

        [ReplicationProperty(FirmwareFlashWrapperProperty.Progress)]
        public float Progress
        {
            get { return GetProperty<float>(FirmwareFlashWrapperProperty.Progress); }
            protected internal set { SetProperty<float>(FirmwareFlashWrapperProperty.Progress, value); }
        }
        
        [ReplicationProperty(FirmwareFlashWrapperProperty.FirmwareVersion)]
        public string FirmwareVersion
        {
            get { return GetProperty<string>(FirmwareFlashWrapperProperty.FirmwareVersion); }
            protected internal set { SetProperty<string>(FirmwareFlashWrapperProperty.FirmwareVersion, value); }
        }

        [ReplicationProperty(FirmwareFlashWrapperProperty.FirmwareDate)]
        public DateTime FirmwareDate
        {
            get { return GetProperty<DateTime>(FirmwareFlashWrapperProperty.FirmwareDate); }
            protected internal set { SetProperty<DateTime>(FirmwareFlashWrapperProperty.FirmwareDate, value); }
        }
        
        /// <summary>
        /// This is the only property here that declares a DefaultValue, which names Invalid as its
        /// default.
        /// </summary>
        [ReplicationProperty(FirmwareFlashWrapperProperty.FirmwareResult)]
        [DefaultValue(FirmwareVerifyResult.Invalid)]
        public FirmwareVerifyResult FirmwareResult
        {
            get { return GetProperty<FirmwareVerifyResult>(FirmwareFlashWrapperProperty.FirmwareResult); }
            protected internal set { SetProperty<FirmwareVerifyResult>(FirmwareFlashWrapperProperty.FirmwareResult, value); }
        }

        [ReplicationMethod(FirmwareFlashWrapperMethod.VerifyFirmware)]
        public virtual FirmwareVerifyResult VerifyFirmware()
        {
            // Returns whatever Invoke yields, typed as FirmwareVerifyResult; this method does not
            // itself store the result in FirmwareResult.
            return Invoke<FirmwareVerifyResult>(FirmwareFlashWrapperMethod.VerifyFirmware);
        }

        [ReplicationMethod(FirmwareFlashWrapperMethod.StartFlashProccess)]
        public virtual void StartFlashProccess()
        {
            // The method is virtual, so a subclass can replace this forwarding to Invoke.
            Invoke(FirmwareFlashWrapperMethod.StartFlashProccess);
        }

        [ReplicationMethod(FirmwareFlashWrapperMethod.EndFlashProccess)]
        public virtual void EndFlashProccess()
        {
            Invoke(FirmwareFlashWrapperMethod.EndFlashProccess);
        }
    }
}
