/*
 * Activity whose DoWork finishes at once, leaving WorkLog unset.
 */
using System.Collections;
using ui.screens;

namespace LightWeightSaga
{
    public class OpenProjectActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            yield break;
        }
    }
}
