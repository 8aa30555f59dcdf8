/*
 * Declares callbacks for a TransferSetItem's completion and its progress updates.
 */
namespace Elbenix.AirMount.Core {

    public interface ITransferSetItemDelegate {
        void TransferSetItemDidComplete(TransferSetItem item);

        void TransferSetItemDidUpdateProgress(TransferSetItem item,
            float progress);
    }
}
