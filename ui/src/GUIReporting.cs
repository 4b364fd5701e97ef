/*
 * Runs the screen where a project's email reporting is set up. It covers the on/off switch for
 * reports, the list of report recipients with their period and active state, and one-off sends of
 * the current report or of an issue history for a date range. Every change goes to RevisionControl
 * as a request, and widgets are updated from the reply. Each time the screen goes from minimized
 * to shown, it reloads the switch and the recipient list, re-enables both send buttons and clears
 * the error text. Several replies are dropped if the loaded project changed while waiting, by
 * comparing it with a copy taken before the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using amazon.lib;
using application.logic;
using aux;
using UnityEngine;
using ralveto;

using ui.common;
using ui.text;

public class GUIReporting : ui.common.Screen 
{
    [SerializeField]
    Element close;

    [SerializeField]
    ToggleButton sendEmailReportsToggle;

    [SerializeField]
    TextControl newUserEmail;

    [SerializeField]
    Element addEmail;
    
    [SerializeField]
    Element pickPeriod;
    
    [SerializeField]
    iGUIScrollView scrollView;

    [SerializeField]
    ReportingUserElement userPrefab;

    [SerializeField]
    Element sendMeReportsNow;

    [SerializeField]
    Element xMembersLabel;

    [SerializeField]
    List<iGUIElement> sendReportsToggleElements;

    [SerializeField]
    Element pickSorting;

    [SerializeField]
    EditDateGUI historyFrom;

    [SerializeField]
    EditDateGUI historyTo;

    [SerializeField]
    Element sendMeHistoryNow;

    [SerializeField]
    Element errorMsg;
       
    [SerializeField]
    ReportingMessageBox msgPickPeriod;
        
    /// <summary>
    /// Index into periods used only for newly added emails; 0 is Monthly. Existing members keep
    /// their own period.
    /// </summary>
    int currentPeriod = 0;    
    
    [SerializeField]
    StyleController periodStyle;
    
    /// <summary>
    /// Index into sortings; turned into the history sorting key when history is sent.
    /// </summary>
    int currentSorting;
    [SerializeField]
    StyleController sortingStyle;
    
    /// <summary>
    /// List order is the period index: 0 Monthly, 1 Weekly, 2 Daily, the same as Period2Text.
    /// </summary>
    List<string> periods = new List<string>() {
        "Monthly",
        "Weekly",
        "Daily",
    };
    
    /// <summary>
    /// Order must match the index-to-key mapping in SendHistoryToUserEmail: 1 is issue, 2 is user,
    /// anything else is date.
    /// </summary>
    List<string> sortings = new List<string>() {
        "Sort by date",
        "Sort by issue",
        "Sort by user",
    };

    /// <summary>
    /// Height of one visible member row, used by RefreshScroll to size the scroll area.
    /// </summary>
    float userHeight = 48;

    /// <summary>
    /// One element per recipient; matched to server data by email in Refresh.
    /// </summary>
    List<ReportingUserElement> members = new List<ReportingUserElement>();
    
    protected override void Awake()    
    {
        base.Awake();
       
        close.clickCallback += Close;
        addEmail.clickCallback += AddEmailHandler;
        // Passes IsOff as the value to store for sendReports. The toggle's shown state is set from
        // that value only after the server answers OK.
        sendEmailReportsToggle.clickCallback += () => SendReports(sendEmailReportsToggle.IsOff);

        SetPeriod(0);
        SetSorting(0);
		UpdateMembersCountLabel();
        		
        pickSorting.clickCallback += HandlePickSorting;
        pickPeriod.clickCallback += HandlePickPeriod;
        sendMeReportsNow.clickCallback += SendReportToUserEmail;
        sendMeHistoryNow.clickCallback += SendHistoryToUserEmail;

        historyTo.Refresh(DateTime.Now);
        // History range defaults to the 30 days ending now.
        historyFrom.Refresh(DateTime.Now - new TimeSpan(30,0,0,0));
    }

    private void HandlePickSorting()
    {
        var handle = new Action<int>(i => {
            msgPickPeriod.Close();
            SetSorting(i);
        });

        // The same message box serves sortings and periods; picking an index closes it and applies
        // the choice.
        msgPickPeriod.Show(sortings, currentSorting, handle);
    }

    private void HandlePickPeriod()
    {
        var handle = new Action<int>(i => {
            msgPickPeriod.Close();
            SetPeriod(i);
        });

        msgPickPeriod.Show(periods, currentPeriod, handle);
    }

    public void SetPeriod(int iperiod)
    {        
        periodStyle.SetText(Period2Text(iperiod));
        currentPeriod = iperiod;
        periodStyle.RefreshStyle();
    }
            
    public void SetSorting(int isorting)
    {
        sortingStyle.SetText(Sorting2Text(isorting));
        currentSorting = isorting;
        sortingStyle.RefreshStyle();
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)    
    {
        // Switching to a message or modal box leaves this screen's minimized state as it is.
        if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN)        
            return;        

        var cmin = Minimized;
        Minimized = to != ScreensEnum.REPORTING_SCREEN;

        // Reloads only on the shown-again transition, not on every state change while shown.
        if(cmin != Minimized && !Minimized)        
        {
            RetrieveSendReportsToggle();	
        	updateMembers();            

        	// Send buttons go passive after one use and are re-enabled here, so each visit allows
        	// one send of each kind.
        	sendMeReportsNow.Passive = false;
        	sendMeHistoryNow.Passive = false;

        	ClearError();
        }
    }

    private void ClearError()
    {
    	errorMsg.label.text = string.Empty;
    }
            
    #region Logic
    private void Close()
    {
    	ClearError();
        FeaturesController.Instance.RevertState();
    }
                   
    private void RetrieveSendReportsToggle()
    {
		var _project = project;
		amazon.lib.RevisionControl.Request_ProjectGet(_project, (res,data)=>{        
            // The reply is ignored unless it is OK and the same project is still loaded; a missing
            // sendReports key leaves the toggle as it was.
            if(res != Result.OK || _project != project)             
                return;		            

            bool recvReports;
            if(data.TryGetValue("sendReports", out recvReports))
            {
                sendEmailReportsToggle.CurrentState = !recvReports ? ToggleButton.ToggleState.OFF : ToggleButton.ToggleState.ON;

                // Shows or hides the recipient controls to match the switch.
                ToggleRequestsPage(sendEmailReportsToggle.IsOn);            
            }
        });
    }
                   
    private void SendReports(bool check)
    {
    	ClearError();
		var _project = project;
        amazon.lib.RevisionControl.Request_ProjectEditField(_project,"sendReports",!check ? "false" : "true",res=>{        
            if(_project==project && res == Result.OK)            
            {
                sendEmailReportsToggle.CurrentState = !check ? ToggleButton.ToggleState.OFF : ToggleButton.ToggleState.ON;
                
                ToggleRequestsPage(sendEmailReportsToggle.IsOn);
            }     
        });
    }
        
    private void ToggleRequestsPage(bool visible)
    {
		ClearError();
        sendReportsToggleElements.ForEach(e=>{
            e.enabled = visible;
            e.container.refreshRect();        
        } );
    }
    
    private void AddEmailHandler()
    {
    	// Blank or whitespace-only input sends nothing.
    	if(iGUIHelper.IsNullOrWhiteSpace(newUserEmail.Value))
    		return;
		
		var _project = project;
        // New emails are added with the screen's current period and as active.
        amazon.lib.RevisionControl.Request_ProjectReportMembersEdit(_project, newUserEmail.Value,currentPeriod, true,
            (res)=>{                        
                if(_project==project && res == Result.OK)
                    updateMembers();
            }  
        );

        // The field is cleared at once, without waiting for the reply.
        newUserEmail.Value = string.Empty;
    }    
            
    private void SendMemberChanges(ReportingUserElement um)
    {
    	ClearError();
		var _project = project;
        // Sends the element's current email, period and active state; on OK the whole list is
        // reloaded from the server.
        amazon.lib.RevisionControl.Request_ProjectReportMembersEdit(_project, um.email, um.period, um.IsUserActive,
            res=>{
                if(res==Result.OK)                                                
                    updateMembers();                                
            }
        );
    }    
    
    private void RemoveMember(ReportingUserElement userElem)
    {
		var _project = project;
        amazon.lib.RevisionControl.Request_ProjectReportMembersDelete(_project,userElem.email,
            res=>{                    
                if(_project == project && res == Result.OK)                    
                    updateMembers();                                   
            }
         );
    }

    private ProjectReference project
    {
        get { return LoadedProject.Instance.GetProjectReference(); }
    }

    void UserActiveButtonClicked(ReportingUserElement userElem)
    {
		// The element is flipped locally before the request; on OK, updateMembers overwrites it
		// with the server data.
		userElem.ToggleActive(!userElem.IsUserActive);
        SendMemberChanges(userElem);
    }

    void UserPeriodButtonClicked(ReportingUserElement userElem)
    {
    	var handle = new Action<int>(i => {
            msgPickPeriod.Close();
	        userElem.SetPeriod(i);
	        SendMemberChanges(userElem);
	    });

        msgPickPeriod.Show(periods, userElem.period, handle);
    }
    
    void UserRemoveButtonClicked(ReportingUserElement userElem)
    {
		RemoveMember(userElem);
    }                         

    void updateMembers()
    {
    	ClearError();
		var _project = project;
        amazon.lib.RevisionControl.Request_ProjectReportMembersGet(_project,           
            (res,list)=>{
                // A failed request is treated as an empty list, which removes every row in
                // Refresh.
                if(res != Result.OK)                
                    Refresh(new List<amazon.lib.RevisionControl.ProjectReportMember>());                                                           
                else
                    Refresh(list);
            }
        );
    }
    
    private void SendReportToUserEmail()
    {
        ClearError();
		// The reply is ignored; the button just stays passive until the screen is shown again.
		amazon.lib.RevisionControl.Request_ProjectReportSend(project,
            res=>{
            });                       
                       
        sendMeReportsNow.Passive = true;
    }

    private void SendHistoryToUserEmail()
    {
        ClearError();        
        
        DateTime start;
        if(!historyFrom.CurrentEnteredDate(out start))
        {
            errorMsg.label.text = "Invalid starting date";
            return;
        }
        
        DateTime finish;
        if(!historyTo.CurrentEnteredDate(out finish))
        {
            errorMsg.label.text = "Invalid finishing date";
            return;
        }

        // Both dates are checked before either is converted; equal dates pass.
        if(start > finish)
        {
            errorMsg.label.text = "starting date is later than finishing";
            return;
        }

        // Converted to UTC before formatting, so the day sent is the UTC day, which can differ
        // from the entered local day near midnight.
        start = start.ToUniversalTime();
        finish = finish.ToUniversalTime();

        // Zero-padded year-month-day, with four digits for the year and two each for month and
        // day.
        string start_date = string.Format("{0:0000}-{1:00}-{2:00}",start.Year, start.Month, start.Day);
        string finish_date = string.Format("{0:0000}-{1:00}-{2:00}",finish.Year, finish.Month, finish.Day);

        string sorting = currentSorting == 1 ? "issue" :
                         currentSorting == 2 ? "user" :
                                               "date";

        amazon.lib.RevisionControl.Request_ProjectReportHistorySend(project,start_date,finish_date,sorting,
            res=>{
            });                       
                       
        sendMeHistoryNow.Passive = true;
    }

    #endregion

    /// <summary>
    /// Reconciles rows with the server list by mark and sweep. All rows are first marked missing.
    /// Each server entry then either updates the row with the same email, ignoring case, or creates
    /// a new row with its three buttons wired. Rows still marked missing are destroyed, and finally
    /// names, scroll height and the count label are updated.
    /// </summary>
    public void Refresh(List<amazon.lib.RevisionControl.ProjectReportMember> list)
    {
        foreach(var um in members)
            um.exist = false;
        
        foreach(var newMember in list)
        {
            int indx = -1;
            for(int i = 0; i<members.Count; ++i)             
                if(string.Equals(newMember.email, members[i].email, StringComparison.OrdinalIgnoreCase))
                {
                    indx = i;
                    break;
                }

            if(indx >= 0)
            {
                var updateMember = members[indx];
                updateMember.Refresh(newMember);
                updateMember.exist = true;
            }
            else
            {
                var go = Instantiate(userPrefab.gameObject) as GameObject;            
                go.transform.parent = scrollView.transform;                            
                
                iGUIHelper.NameByOrder(go,members.Count);                                                
                var userElem = go.GetComponent<ReportingUserElement>();                 
                userElem.Refresh(newMember);                
                
                userElem.periodButtonClicked += () => UserPeriodButtonClicked(userElem);
                userElem.removeButtonClicked += () => UserRemoveButtonClicked(userElem);
                userElem.activeButtonClicked += () => UserActiveButtonClicked(userElem);
                
                members.Add(userElem);
            }                                    
        }
        
        {
            // Collected first because RemoveElem changes members, which cannot be done while
            // iterating over it.
            var remove = new List<ReportingUserElement>();
            foreach(var um in members)
                if(!um.exist)
                    remove.Add(um);

            foreach(var um in remove)
                RemoveElem(um);
        }
        
        RenameItemsByOrder();        
        RefreshScroll();

        UpdateMembersCountLabel();
    }

    void UpdateMembersCountLabel()
    {
    	xMembersLabel.label.text = string.Format("{0} Members", members.Count);
    }

    void RemoveElem(ReportingUserElement userElem)
    {
        // Destroy takes effect only at the end of the frame, so the row is detached from the
        // scroll view first.
        userElem.transform.parent = null;
        Destroy(userElem.gameObject);     
        members.Remove(userElem);
    }
    
    void RenameItemsByOrder()
    {
        for(int i = 0; i < members.Count; ++i)
            iGUIHelper.RenameByOrder(members[i].gameObject,i);       
    }        
        
    void RefreshScroll()
    {
        // Only rows whose container is enabled count; for example, 5 visible rows give an area
        // height of 5 × 48 = 240.
        var vis = members.Where(f=>f.container.enabled).ToList().Count;
        scrollView.areaHeight = vis * userHeight;
          
        scrollView.refreshRect();
    }       

    /// <summary>
    /// Unknown indices log an error and fall back to Monthly, so 3 gives Monthly.
    /// </summary>
    public static string Period2Text(int period)
    {        
        switch(period)
        {
        case 0:
            return "Monthly";
                
        case 1:
            return "Weekly";
                
        case 2:
            return "Daily";
        }
        
        Debug.LogError("unknown period "+period);        
        return "Monthly";
    }

    public string Sorting2Text(int sorting)              
    {        
        // Indexes sortings directly, so only 0 to 2 are valid.
        return sortings[sorting];
    }    

	const string xMembers = "{0} Members";
}
