using System;
using amazon.lib;

namespace ralveto {
	public class ProgressAsync : ProgressAsyncBase {

        public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) {
        }

		protected override void doUpdate() {
			// Without a callback nothing is recorded, so inc keeps trying to report.
			if (update == null) {
				return;
			}

        	// Records what was reported so the threshold check in inc measures from this point.
        	value_reported = value;

            if (isMainThreadUpdate) {
				// The lambda reads the live object when it runs, so it may see a newer value than
				// the one recorded.
				vim.MainThreadActions.Add(() => {
					update(this);
				});
			} else {
				// This is probably run on a worker thread. Therefore, it may be a good idea to wrap this in try/catch
				try {
					update(this);
				} catch(Exception e) {
					Log.Write("{0}", e.ToString());
				}
			}
	    }
	}
}
