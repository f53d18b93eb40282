using System;

namespace DrariLia.Core
{
    public partial class CorrectionTracker
    {
        private void AttachEvents()
        {
            throw new NotImplementedException("[drawing] CorrectionTracker.AttachEvents");
        }

        private void DetachEvents()
        {
            throw new NotImplementedException("[drawing] CorrectionTracker.DetachEvents");
        }
    }
}
