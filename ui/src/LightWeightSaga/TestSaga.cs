/*
 * Builds routing slips of work items and queues them on the shared ActivityHost. Each work item
 * pairs an argument dictionary with the activity that reads it. TestSuccessfullLogin reuses one
 * TestStringToLogActivityWithTimeout instance for three items with different timeouts and
 * messages. OpenMarker chains a project-opening step before a marker-opening step.
 */
using UnityEngine;
using aux;
using services;
using amazon.lib.Notifier;

namespace LightWeightSaga
{
    public class TestSaga : MonoBehaviour
    {   
        public void TestSuccessfullLogin()
        {        
            LoginActivity loginActivity = new LoginActivity ();
            TestStringToLogActivityWithTimeout testActivity = new TestStringToLogActivityWithTimeout ();

            // The array order is the order of the steps on the slip. The three test items wait 5,
            // 3 and 10 seconds.
            WorkItem[] workItems = new WorkItem[]
            {
                new WorkItem(new WorkItemArguments(){{"login","pass"}}, loginActivity),
                new WorkItem(new WorkItemArguments(){{"timeout",5}, {"message","HelloWorld"}}, testActivity),
                new WorkItem(new WorkItemArguments(){{"timeout",3}, {"message","SweetDreams"}},testActivity),
                new WorkItem(new WorkItemArguments(){{"timeout",10}, {"message","Are made of this"}},testActivity)
            };

            RoutingSlip routingSlip = new RoutingSlip (workItems);

            Singleton<ActivityHost>.Instance.AddRoutingSlip (routingSlip);
        }

        public void OpenMarker(string projectid, string markerid){

            // The project id and the marker id travel under separate keys, and each is read by its
            // own activity.
            WorkItem[] workItems = new WorkItem[]
            {
                new WorkItem(new WorkItemArguments(){{"projectid",projectid}}, new OpenProjectActivity ()),
                new WorkItem(new WorkItemArguments(){{"markerid",markerid}}, new OpenMarkerActivity ()),
            };

            RoutingSlip routingSlip = new RoutingSlip (workItems);

            Singleton<ActivityHost>.Instance.AddRoutingSlip (routingSlip);

        }
    }
}
