/*
 * Builds the network diagnostics tab: a header with Simple/Advanced toggle buttons above a host
 * panel that stacks the simple view and the advanced test view. Every advanced action, and through
 * shared fields the simple-mode run and cancel buttons, goes through RunNetworkDiagnosticAsync. It
 * allows one run at a time through diagnosticCancellation, disables the run buttons, applies a
 * 30-second timeout and appends each outcome to diagnosticHistory, which mirrors into the results
 * box. Adapter loads store the last snapshot in diagnosticAdapters and the grid. The gateway test
 * and the copied or saved report reuse that snapshot.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TCPViewerPro;
public sealed partial class MainForm:Form
{
    #nullable disable
    /// <summary>
    /// Lays out five stacked rows: a 76-pixel title, a 52-pixel host input strip and a 52-pixel
    /// action strip. The remaining height is split 53/47 between the results box and the adapter
    /// grid.
    /// </summary>
    private Control BuildAdvancedNetworkDiagnosticsView()
    {
        var root=new Panel{Dock=DockStyle.Fill,BackColor=bg};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=bg,ColumnCount=1,RowCount=5,Padding=new(10,5,10,8)};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,53));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,47));
        root.Controls.Add(layout);

        var header=new Panel{Dock=DockStyle.Fill,BackColor=panel};
        header.Controls.Add(new Label{Text="ADVANCED NETWORK TESTS",Font=new("Segoe UI Semibold",18),ForeColor=accent,AutoSize=true,Location=new(13,6)});
        header.Controls.Add(new Label{
            Text="Ping • DNS resolution • Gateway reachability • Local adapters  |  Tests run only when requested",
            ForeColor=muted,AutoSize=true,Location=new(16,45),Font=new("Segoe UI",9)
        });
        layout.Controls.Add(header,0,0);

        var hosts=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=panel,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,AutoScroll=true,Padding=new(9,9,2,2)};
        hosts.Controls.Add(new Label{Text="PING HOST / IP",ForeColor=muted,AutoSize=false,Width=120,Height=26,TextAlign=ContentAlignment.MiddleLeft});
        // MaxLength 253 matches the longest text form a DNS host name can have, so the same limit
        // serves IP addresses and names.
        diagnosticPingHost.Text="1.1.1.1";diagnosticPingHost.Width=220;diagnosticPingHost.MaxLength=253;diagnosticPingHost.Margin=new(0,1,22,0);
        StyleText(diagnosticPingHost);hosts.Controls.Add(diagnosticPingHost);
        hosts.Controls.Add(new Label{Text="DNS HOST",ForeColor=muted,AutoSize=false,Width=78,Height=26,TextAlign=ContentAlignment.MiddleLeft});
        diagnosticDnsHost.Text="example.com";diagnosticDnsHost.Width=220;diagnosticDnsHost.MaxLength=253;diagnosticDnsHost.Margin=new(0,1,5,0);
        StyleText(diagnosticDnsHost);hosts.Controls.Add(diagnosticDnsHost);
        layout.Controls.Add(hosts,0,1);

        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=panel,WrapContents=false,AutoScroll=true,Padding=new(9,7,0,0)};
        // Registering each button in diagnosticRunButtons lets RunNetworkDiagnosticAsync disable
        // and re-enable all of them together, which keeps a second test from starting mid-run.
        void AddAction(string text,Color color,int width,Action action)
        {
            var button=Button(text,color,bg);button.Width=width;button.Height=33;button.Margin=new(0,1,6,0);
            button.Click+=(_,_)=>action();
            diagnosticRunButtons.Add(button);actions.Controls.Add(button);
        }
        // The lambdas read the text boxes when clicked, so edits made after the view is built are
        // used. The returned task is discarded because RunNetworkDiagnosticAsync writes its own
        // outcome to the results box.
        AddAction("PING TEST",accent,105,()=>_=RunNetworkDiagnosticAsync("PING TEST",c=>NetworkDiagnosticsService.PingAsync(diagnosticPingHost.Text,3,c)));
        AddAction("DNS LOOKUP",green,112,()=>_=RunNetworkDiagnosticAsync("DNS LOOKUP",c=>NetworkDiagnosticsService.LookupDnsAsync(diagnosticDnsHost.Text,c)));
        // Uses diagnosticAdapters, the snapshot last stored by LoadNetworkAdaptersAsync, not a
        // fresh query. Run REFRESH ADAPTERS or RUN ALL first to test the current gateways.
        AddAction("GATEWAY TEST",accent,125,()=>_=RunNetworkDiagnosticAsync("GATEWAY TEST",c=>NetworkDiagnosticsService.PingGatewayAsync(diagnosticAdapters,c)));
        AddAction("REFRESH ADAPTERS",green,151,()=>_=RunNetworkDiagnosticAsync("REFRESH ADAPTERS",async c=>NetworkDiagnosticsService.FormatAdapterReport(await LoadNetworkAdaptersAsync(c))));
        AddAction("RUN ALL",accent,90,()=>_=RunNetworkDiagnosticAsync("ALL NETWORK DIAGNOSTICS",RunAllNetworkDiagnosticsAsync));

        diagnosticCancelButton=Button("CANCEL",Color.FromArgb(255,190,90),bg);
        diagnosticCancelButton.Width=88;diagnosticCancelButton.Height=33;diagnosticCancelButton.Margin=new(0,1,6,0);
        diagnosticCancelButton.Enabled=false;
        // The null-conditional matters because diagnosticCancellation is null whenever no test is
        // running.
        diagnosticCancelButton.Click+=(_,_)=>diagnosticCancellation?.Cancel();actions.Controls.Add(diagnosticCancelButton);
        layout.Controls.Add(actions,0,2);

        var outputPanel=new Panel{Dock=DockStyle.Fill,BackColor=panel,Padding=new(4)};
        var outputHeader=new Panel{Dock=DockStyle.Top,Height=36,BackColor=panel};
        outputHeader.Controls.Add(new Label{Text="TEST RESULTS",AutoSize=true,Font=new("Consolas",9,FontStyle.Bold),ForeColor=accent,Location=new(9,10)});
        diagnosticStatus.Text="Ready • No diagnostics have been run";
        diagnosticStatus.AutoSize=false;diagnosticStatus.ForeColor=muted;diagnosticStatus.Location=new(125,10);diagnosticStatus.Width=320;
        outputHeader.Controls.Add(diagnosticStatus);
        var copy=Button("COPY REPORT",accent,bg);copy.Width=118;copy.Height=28;copy.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        copy.Click+=(_,_)=>Clipboard.SetText(ComposeDiagnosticsReport());
        var save=Button("SAVE REPORT",green,bg);save.Width=114;save.Height=28;save.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        save.Click+=(_,_)=>SaveNetworkDiagnosticsReport();
        outputHeader.Controls.Add(copy);outputHeader.Controls.Add(save);
        // Keeps both buttons pinned to the right edge. For a 600-pixel header, save.Left = 600 -
        // 114 - 12 = 474 and copy.Left = 474 - 118 - 8 = 348.
        outputHeader.Resize+=(_,_)=>
        {
            save.Left=outputHeader.ClientSize.Width-save.Width-12;
            copy.Left=save.Left-copy.Width-8;
            save.Top=copy.Top=4;
        };

        diagnosticOutput.ReadOnly=true;diagnosticOutput.Dock=DockStyle.Fill;diagnosticOutput.BorderStyle=BorderStyle.None;
        diagnosticOutput.BackColor=raisedPanel;diagnosticOutput.ForeColor=Color.Gainsboro;diagnosticOutput.Font=new("Consolas",9);
        diagnosticOutput.WordWrap=false;diagnosticOutput.DetectUrls=false;diagnosticOutput.ScrollBars=RichTextBoxScrollBars.Both;
        diagnosticOutput.Text="Detailed test results appear here. Run a test above to begin.";
        // The Fill text box is added before the Top header. WinForms docks the last-added control
        // first, so the header claims its 36-pixel strip and the text box takes the rest.
        outputPanel.Controls.Add(diagnosticOutput);outputPanel.Controls.Add(outputHeader);
        layout.Controls.Add(outputPanel,0,3);

        var adaptersPanel=new Panel{Dock=DockStyle.Fill,BackColor=panel,Padding=new(4)};
        var adaptersTitle=new Label{Text="NETWORK ADAPTERS  •  WINDOWS-REPORTED INFORMATION",Dock=DockStyle.Top,Height=32,Padding=new(9,7,0,0),Font=new("Consolas",9,FontStyle.Bold),ForeColor=accent};
        ConfigureGrid(diagnosticAdaptersGrid);
        // DataPropertyName must match a property name on AdapterSnapshot for the column to fill
        // when the grid is bound.
        void Col(string property,string headerText,int width)=>
            diagnosticAdaptersGrid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=property,HeaderText=headerText,Width=width});
        Col("Name","ADAPTER",195);Col("Status","STATUS",82);
        Col("Kind","TYPE",126);Col("IPv4","IPv4",172);
        Col("Gateway","GATEWAY",177);Col("Dns","DNS SERVERS",190);
        Col("IPv6","IPv6",225);Col("Mac","MAC ADDRESS",155);
        Col("Speed","LINK SPEED",105);
        // Same docking order as the results panel: the grid fills the space left below the title
        // label.
        adaptersPanel.Controls.Add(diagnosticAdaptersGrid);adaptersPanel.Controls.Add(adaptersTitle);
        layout.Controls.Add(adaptersPanel,0,4);
        return root;
    }

    private async Task<IReadOnlyList<NetworkDiagnosticsService.AdapterSnapshot>> LoadNetworkAdaptersAsync(CancellationToken cancellation)
    {
        // The adapter query runs on the thread pool. The token only stops it from starting; the
        // check after the await discards results if cancellation arrived during the call.
        var adapters=await Task.Run(NetworkDiagnosticsService.GetAdapters,cancellation);
        cancellation.ThrowIfCancellationRequested();
        // The form may have closed during the await. Without ConfigureAwait(false), the
        // continuation runs back on the UI thread, so touching the grid here is allowed.
        if(!IsDisposed)
        {
            diagnosticAdapters=adapters;
            // The snapshot is copied into a new BindingList so the grid binds to its own list
            // rather than the returned collection.
            diagnosticAdaptersGrid.DataSource=new BindingList<NetworkDiagnosticsService.AdapterSnapshot>(adapters.ToList());
        }
        return adapters;
    }

    /// <summary>
    /// Adapters load first so the gateway check uses a fresh list. Each section is wrapped
    /// separately so one failure becomes text and the later sections still run. The blank lines
    /// between sections are kept, and TrimEnd removes only the trailing newline.
    /// </summary>
    private async Task<string> RunAllNetworkDiagnosticsAsync(CancellationToken cancellation)
    {
        var output=new StringBuilder();
        var adapters=await LoadNetworkAdaptersAsync(cancellation);
        output.AppendLine(await TryDiagnosticSectionAsync("GATEWAY CHECK",()=>NetworkDiagnosticsService.PingGatewayAsync(adapters,cancellation),cancellation));
        output.AppendLine();
        output.AppendLine(await TryDiagnosticSectionAsync("PING TEST",()=>NetworkDiagnosticsService.PingAsync(diagnosticPingHost.Text,3,cancellation),cancellation));
        output.AppendLine();
        output.AppendLine(await TryDiagnosticSectionAsync("DNS LOOKUP",()=>NetworkDiagnosticsService.LookupDnsAsync(diagnosticDnsHost.Text,cancellation),cancellation));
        return output.ToString().TrimEnd();
    }

    /// <summary>
    /// Only a cancellation caused by this run's token propagates, so the caller reports "cancelled
    /// or timed out". Any other exception, including an OperationCanceledException from another
    /// source, becomes text such as "DNS LOOKUP\nError: &lt;message&gt;".
    /// </summary>
    private static async Task<string> TryDiagnosticSectionAsync(string heading,Func<Task<string>> operation,CancellationToken cancellation)
    {
        try{return await operation();}
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested)
        {throw;}
        catch(Exception ex){return heading+"\nError: "+ex.Message;}
    }

    /// <summary>
    /// A non-null diagnosticCancellation marks a run in progress, so a second click from either
    /// view is ignored.
    /// </summary>
    private async Task RunNetworkDiagnosticAsync(string title,Func<CancellationToken,Task<string>> operation)
    {
        if(diagnosticCancellation!=null||IsDisposed)return;
        // The 30-second constructor timeout and the Cancel button both cancel this token. Both
        // surface as OperationCanceledException, which is why one message covers cancellation and
        // timeout. The using disposes the source after the finally block has cleared the field.
        using var cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        diagnosticCancellation=cancellation;
        foreach(var button in diagnosticRunButtons)button.Enabled=false;
        if(diagnosticCancelButton!=null)diagnosticCancelButton.Enabled=true;
        // The simple view's run and cancel buttons are toggled as well, since both views share
        // this single-run guard.
        if(simpleRunButton!=null)simpleRunButton.Enabled=false;
        if(simpleCancelButton!=null)simpleCancelButton.Enabled=true;
        diagnosticStatus.Text="Running "+title+"...";
        try
        {
            var result=await operation(cancellation.Token);
            // The form may have been disposed while awaiting, so nothing is written to its
            // controls.
            if(IsDisposed)return;
            // Successful results carry a full date and time; cancellation and failure lines carry
            // only the time.
            AppendDiagnosticResult($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}\n{result}\n");
            diagnosticStatus.Text=title+" complete";
        }
        catch(OperationCanceledException)
        {
            if(!IsDisposed)
            {
              AppendDiagnosticResult($"[{DateTime.Now:HH:mm:ss}] {title} cancelled or timed out.\n");
              diagnosticStatus.Text="Cancelled / timeout";
            }
        }
        catch(Exception ex)
        {
            if(!IsDisposed)
            {
                AppendDiagnosticResult($"[{DateTime.Now:HH:mm:ss}] {title} FAILED: {ex.Message}\n");
                diagnosticStatus.Text=title+" failed";
            }
        }
        finally
        {
            if(!IsDisposed)
            {
                foreach(var button in diagnosticRunButtons)button.Enabled=true;
                if(diagnosticCancelButton!=null)diagnosticCancelButton.Enabled=false;
                if(simpleRunButton!=null)simpleRunButton.Enabled=true;
                if(simpleCancelButton!=null)simpleCancelButton.Enabled=false;
            }
            // Cleared even when the form is disposed, so the guard at the top of the method never
            // stays stuck.
            diagnosticCancellation=null;
        }
    }

    private void AppendDiagnosticResult(string result)
    {
        // Once the history passes 65000 characters, it is cleared entirely before the next entry.
        // The box then holds only results since that reset, and the length can exceed the limit by
        // one entry.
        if(diagnosticHistory.Length>65000)diagnosticHistory.Clear();
        diagnosticHistory.AppendLine(new string('─',56));
        diagnosticHistory.AppendLine(result);
        // The whole history is reassigned each time, not appended to the box. The caret is then
        // moved to the end so the newest result scrolls into view.
        diagnosticOutput.Text=diagnosticHistory.ToString();
        diagnosticOutput.SelectionStart=diagnosticOutput.TextLength;
        diagnosticOutput.ScrollToCaret();
    }

    /// <summary>
    /// The report is the header lines, then the history or a placeholder when empty. The adapter
    /// report is appended only when a non-empty snapshot has been loaded.
    /// </summary>
    private string ComposeDiagnosticsReport()
    {
        return "TCP VIEWER PRO • NETWORK DIAGNOSTICS\n"
            +$"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n"
            +$"Application version: {typeof(MainForm).Assembly.GetName().Version}\n"
            +"Local report. May contain private IP addresses, MAC addresses and DNS servers.\n\n"
            +(diagnosticHistory.Length>0?diagnosticHistory.ToString():"No tests have been run.\n")
            +(diagnosticAdapters.Count>0?"\n"+NetworkDiagnosticsService.FormatAdapterReport(diagnosticAdapters)+"\n":"");
    }

    /// <summary>
    /// Cancelling the dialog does nothing. Write errors are shown as a warning box rather than
    /// thrown, and the status changes only on a successful save.
    /// </summary>
    private void SaveNetworkDiagnosticsReport()
    {
        using var save=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName=$"TCPViewerPro_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.txt",OverwritePrompt=true};
        if(save.ShowDialog(this)!=DialogResult.OK)return;
        try
        {
            File.WriteAllText(save.FileName,ComposeDiagnosticsReport(),Encoding.UTF8);
            diagnosticStatus.Text="Report saved";
        }
        catch(Exception ex)
        { MessageBox.Show(this,"Could not save diagnostic report:\n"+ex.Message,"Save report",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Builds the tab: a 67-pixel header with the mode toggle over a host that holds both views.
    /// SetDiagnosticMode(false) at the end makes the simple view the starting state.
    /// </summary>
    private TabPage BuildNetworkDiagnosticsPage()
    {
        var page=Page("NETWORK DIAGNOSTICS");
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,BackColor=bg,Padding=new(6,4,6,6)};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,67));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        page.Controls.Add(layout);

        var header=new Panel{Dock=DockStyle.Fill,BackColor=panel};
        header.Controls.Add(new Label{Text="NETWORK DIAGNOSTICS",ForeColor=accent,Font=new("Segoe UI Semibold",16.5F),AutoSize=true,Location=new(12,6)});
        header.Controls.Add(new Label{
            Text="Simple guidance for everyone  •  Advanced details for IT technicians",
            ForeColor=muted,AutoSize=true,Location=new(14,39)
        });
        simpleModeButton=Button("SIMPLE",accent,bg);advancedModeButton=Button("ADVANCED",raisedPanel,Color.White);
        simpleModeButton.Width=104;advancedModeButton.Width=112;simpleModeButton.Height=advancedModeButton.Height=32;
        simpleModeButton.Anchor=advancedModeButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        simpleModeButton.Click+=(_,_)=>SetDiagnosticMode(false);advancedModeButton.Click+=(_,_)=>SetDiagnosticMode(true);
        header.Controls.Add(simpleModeButton);header.Controls.Add(advancedModeButton);
        // Right-aligns the toggle pair on every resize, the same way the report buttons are placed
        // in the advanced view.
        header.Resize+=(_,_)=>
        {
            advancedModeButton.Left=header.ClientSize.Width-advancedModeButton.Width-10;
            simpleModeButton.Left=advancedModeButton.Left-simpleModeButton.Width-8;
            advancedModeButton.Top=simpleModeButton.Top=15;
        };
        layout.Controls.Add(header,0,0);

        var host=new Panel{Dock=DockStyle.Fill,BackColor=bg};
        diagnosticSimpleView.Controls.Add(BuildSimpleNetworkView());
        diagnosticAdvancedView.Controls.Add(BuildAdvancedNetworkDiagnosticsView());
        // Both views sit in the same host; only visibility and z-order decide which one shows.
        host.Controls.Add(diagnosticAdvancedView);
        host.Controls.Add(diagnosticSimpleView);
        layout.Controls.Add(host,0,1);
        SetDiagnosticMode(false);
        return page;
    }

    /// <summary>
    /// Records the mode in diagnosticsAdvanced and shows exactly one view. BringToFront puts it on
    /// top of the other in the shared host.
    /// </summary>
    private void SetDiagnosticMode(bool advanced)
    {
        diagnosticsAdvanced=advanced;
        diagnosticAdvancedView.Visible=advanced;
        diagnosticSimpleView.Visible=!advanced;
        if(advanced)diagnosticAdvancedView.BringToFront();else diagnosticSimpleView.BringToFront();
        // Skips the recoloring if the toggle buttons have not been created yet. The active button
        // gets the accent background with dark text, and the inactive one gets raisedPanel with
        // white text.
        if(simpleModeButton!=null&&advancedModeButton!=null)
        {
            simpleModeButton.BackColor=advanced?raisedPanel:accent;
            simpleModeButton.ForeColor=advanced?Color.White:bg;
            advancedModeButton.BackColor=advanced?accent:raisedPanel;
            advancedModeButton.ForeColor=advanced?bg:Color.White;
        }
    }
    #nullable restore
}
