/*
 * Progress reporting with a settable maximum, and deletion paired with a CanDelete query.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public interface IOperationProgress : System.IProgress<int> {
        void ReportMaxProgress(int maxValue);
    }

    public interface IDeleteable {
        bool CanDelete { get; }
        void Delete();
    }
}
