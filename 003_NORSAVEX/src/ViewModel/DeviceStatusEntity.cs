/*
 * Records the final outcome of each FirmwareAction for one device. The set of actions is fixed at
 * construction, and asking about any other action throws. IsError is true when any action that has
 * finished ended in failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORSAVEX.ViewModel
{
    /// <summary>
    /// The entity is used to record device status. using for final status.
    /// </summary>
    internal class DeviceStatusEntity
    {
        /// <summary>
        /// Only the first result counts. For example, SetStatus(false) followed by SetStatus(true)
        /// leaves the action failed.
        /// </summary>
        private class DeviceStatus
        {
            internal bool IsDone { get; set; }

            internal bool IsSuccess { get; set; }

            public void SetStatus(bool isSuccess)
            {
                if (IsDone)
                {
                    return;
                }
                IsDone = true;
                IsSuccess = isSuccess;
            }
        }

        private readonly Dictionary<FirmwareAction, DeviceStatus> _statusMap;

        /// <summary>
        /// Actions that have not finished yet are never counted as errors.
        /// </summary>
        internal bool IsError { get => _statusMap.Any(p => !p.Value.IsSuccess && p.Value.IsDone); }

        /// <summary>
        /// Duplicate actions in the input collapse into a single entry.
        /// </summary>
        internal DeviceStatusEntity(IEnumerable<FirmwareAction> allAction)
        {
            _statusMap = new Dictionary<FirmwareAction, DeviceStatus>();
            foreach (var action in allAction)
            {
                if (!_statusMap.ContainsKey(action))
                {
                    _statusMap.Add(action, new DeviceStatus());
                }
            }
        }

        /// <summary>
        /// Throws for actions that were not registered at construction rather than adding them.
        /// </summary>
        internal void SetStatus(FirmwareAction action, bool isSuccess)
        {
            if (!_statusMap.ContainsKey(action))
            {
                throw new ArgumentOutOfRangeException($"The action \"{action}\"  is not supported.");
            }
            _statusMap[action].SetStatus(isSuccess);
        }

        /// <summary>
        /// Returns false both for pending and for failed actions. Use CheckActionDone to tell the
        /// two apart.
        /// </summary>
        internal bool CheckActionStatus(FirmwareAction action)
        {
            if (_statusMap.ContainsKey(action))
            {
                return _statusMap[action].IsSuccess && _statusMap[action].IsDone;
            }
            throw new ArgumentOutOfRangeException($"The action \"{action}\"  is not supported.");
        }

        /// <summary>
        /// Reports completion regardless of the result.
        /// </summary>
        internal bool CheckActionDone(FirmwareAction action)
        {
            if (_statusMap.ContainsKey(action))
            {
                return _statusMap[action].IsDone;
            }
            throw new ArgumentOutOfRangeException($"The action \"{action}\"  is not supported.");
        }
    }
}
