/*
 * Declares callbacks for a TransferSet's per-item updates, with a completion flag, and for its
 * overall progress.
 */
namespace Elbenix.AirMount.Core {
    public interface ITransferSetDelegate {
        void TransferSetDidUpdateItem(TransferSet set, TransferSetItem item, bool complete);

        void TransferSetDidUpdateProgress(TransferSet set, float progress);
    }
}
