/*
 * Data carriers for the saga. A WorkItem binds an activity to its string-keyed arguments and can
 * refer to a routing slip. A WorkLog records an activity's result, its runtime type and an
 * optional error message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LightWeightSaga
{
    public class WorkItem
    {        

        public WorkItem(WorkItemArguments arguments, Activity activity){
            this.Arguments = arguments;
            // The activity is fixed once the item is built. The arguments and routing slip stay
            // settable.
            this.Activity = activity;
        }

        public Activity Activity { get; private set; }
        public RoutingSlip RoutingSlip{ get; set; }

        public WorkItemArguments Arguments { get; set; }

    }
   
    public class WorkItemArguments : Dictionary<string,object>
    {
        public WorkItemArguments()
        {
        }
    }

    public class WorkLog
    {
        private WorkResult result;

        private readonly System.Type activityType;

        public WorkLog (Activity activity,  WorkResult result)
        {            
            this.result = result;
            // Only the activity's type is kept, not the activity instance.
            this.activityType = activity.GetType ();
        }

        public WorkResult Result { get { return result; } set { result = value; } }

        public System.Type ActivityType { get { return activityType; } }

        public string ErrorMessage { get; set; }
    }       
}
