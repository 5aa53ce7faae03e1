/*
 * WCF contract with one operation that enables or disables a device identified by class GUID and
 * instance ID.
 */
using System;
using System.ServiceModel;

namespace ObnoTec.Communication
{
    [ServiceContract()]
    interface IBluetoothHelperService
    {
        [OperationContract()]
        String SetDeviceEnabled(
            Guid classGuid,
            String instanceId,
            bool enable);
    }
}
