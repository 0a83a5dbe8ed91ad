/*
 * Contracts for hosts that hand out a disposable UI transaction manager whose entry attempts
 * report success as a bool.
 */
using MobileCrm.UI.Hub;
using System;

namespace MobileCrm.UI {
    public interface ITransactionManagerHost {
        IUiTransactionManager GetTransactionManager();
    }
    public interface IUiTransactionManager : IDisposable {
        bool TryEnterTransaction();
        void LeaveTransaction();
    }
}
