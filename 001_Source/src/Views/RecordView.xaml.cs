/*
 * Record screen code-behind; it passes the BufferHistory element to the shared action view setup.
 */
namespace Melmevo.LabSat.Views
{
    public partial class RecordView : ActionViewBase
    {
        public RecordView()
        {
            InitializeComponent();
            InitialiseActionView(BufferHistory);
        }
    }
}
