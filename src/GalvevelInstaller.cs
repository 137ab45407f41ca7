/*
 * Runs a Windows Forms installer that copies chosen entries from an embedded zip resource into a
 * game folder. The window collects a folder, a reticle choice and the checked module indices, then
 * passes them to Install. Install checks the folder, reads the archive through Payload and filters
 * entries with Selected, which uses Module to turn file names into module names. It keeps every
 * path inside the folder with SafePath and builds a map of writes and deletions. Each file about
 * to change is first copied into a new backup folder, and a failure while writing restores from it
 * in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal static class GalvevelInstaller
{
    const string InstallerVersion = "1.0.46", SupportUrl = "https://donate.example/modpack";
    /// <summary>
    /// ModPath is built from Version, so the mods folder name always tracks the game version that
    /// Install checks. Files under Config are user settings that Install keeps if they already
    /// exist.
    /// </summary>
    internal const string Version = "2.4.1.1", ModPath = "mods/" + Version + "/", Config = "mods/configs/galvevel/";
    const string RewardsConfig = Config + "rewards.json";
    /// <summary>
    /// These are indices into Labels, Descriptions and Groups. The window uses them to choose the
    /// default checks and the modules that get a preview button.
    /// </summary>
    const int Clock = 7, ReticleLimit = 10, PetGifts = 11, ClanRewards = 12, CrewBooks = 13;
    /// <summary>
    /// The position of each label is its module index everywhere. The list's checked indices,
    /// Descriptions and Groups are all read with the same index.
    /// </summary>
    internal static readonly string[] Labels = {"Battle Hits", "Vehicle HP Bars", "Distance Indicator", "Armor Indicator", "Marks of Excellence", "Automatic Equipment Transfer", "Galvevel Garage Logo", "Galvevel Clock", "Galvevel Sixth Sense Icon", "Battle Results Theme", "Reticle Size Limit Remover", "Pet Gift Auto Claim", "Clan Rewards Auto Claim (Tour of Duty)", "Crew Book Auto Claim (Post-Progression)"};
    static readonly string[] Descriptions = {
        "Review shots received and dealt after a battle, including where they hit.",
        "Shows vehicle hit points in battle.",
        "Shows the distance to a vehicle in battle.",
        "Shows armor thickness at the point you are aiming at.",
        "Shows Marks of Excellence progress in the Garage and in battle.",
        "Transfers compatible equipment automatically when you switch vehicles.",
        "Displays the Galvevel logo in the Garage.",
        "Displays the current time in the Garage.",
        "Displays the Galvevel icon when Sixth Sense activates.",
        "Applies the Galvevel theme to the battle results screen.",
        "Removes the minimum displayed reticle size limit.",
        "Automatically collects available gifts from your Garage pet.",
        "Automatically collects available Tour of Duty mission rewards.",
        "Automatically collects eligible Post-Progression Crew Books and sends them to the Depot."
    };
    /// <summary>
    /// Each inner array lists the module names from Selected that install with the label at the
    /// same index. The arrays at PetGifts and ClanRewards are empty, so only the rewards special
    /// case in Selected reaches them.
    /// </summary>
    static readonly string[][] Groups = {new[]{"hits_viewer","hits_recorder"}, new[]{"hp","battle.swf"}, new[]{"distance","overhead_distance","battleVehicleMarkersApp.swf"}, new[]{"armor","battleCrosshairsApp.swf"}, new[]{"moe_battle","moe_garage","net.openwg.gameface"}, new[]{"equipment_return","equipment"}, new[]{"garage_logo"}, new[]{"clock"}, new[]{"spot_logo"}, new[]{"post_battle"}, new[]{"reticle_limit"}, new string[0], new string[0], new[]{"crew_book_claim"}};
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new InstallerWindow()); }
    sealed class InstallerWindow : Form
    {
        /// <summary>
        /// These colours are shared by the owner-drawn list, the buttons and every dialog, so they
        /// all share one dark theme.
        /// </summary>
        static readonly Color Canvas = Color.FromArgb(12,21,30), Surface = Color.FromArgb(22,36,48), Edge = Color.FromArgb(58,79,92), Ink = Color.FromArgb(236,245,248), Muted = Color.FromArgb(172,193,207), Accent = Color.FromArgb(166,229,103);
        readonly TextBox folder = new TextBox();
        readonly RadioButton brs = new RadioButton();
        readonly CheckedListBox modules = new ModuleList();
        /// <summary>
        /// Replaces the default item painting with a themed checkbox and text. The check state
        /// still comes from GetItemChecked.
        /// </summary>
        sealed class ModuleList : CheckedListBox
        {
            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                // Index is -1 when there is no item to paint, for example in an empty list.
                if (e.Index < 0) return;
                var selected = (e.State & DrawItemState.Selected) != 0;
                var back = selected ? Color.FromArgb(34,63,66) : Surface;
                using (var background = new SolidBrush(back)) e.Graphics.FillRectangle(background, e.Bounds);
                // The box is the row height minus 7 and never below 10. With ItemHeight 20 it is
                // 13 pixels, 3 pixels from the row top and 7 from its left.
                int size = Math.Max(10, e.Bounds.Height - 7);
                var box = new Rectangle(e.Bounds.Left + 7, e.Bounds.Top + (e.Bounds.Height - size) / 2, size, size);
                bool check = GetItemChecked(e.Index);
                using (var border = new Pen(check ? Accent : Muted)) e.Graphics.DrawRectangle(border, box);
                // The tick is a three-point polyline scaled to the box. For size 13, integer
                // division puts the points at (2,6), (5,9) and (10,3) from the box corner.
                if (check) using (var mark = new Pen(Accent, 2F)) e.Graphics.DrawLines(mark, new[]{new Point(box.Left+size/5,box.Top+size/2), new Point(box.Left+size*2/5,box.Top+size*7/10), new Point(box.Left+size*4/5,box.Top+size/4)});
                var text = Rectangle.FromLTRB(box.Right + 9, e.Bounds.Top, e.Bounds.Right - 5, e.Bounds.Bottom);
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, text, Ink, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if ((e.State & DrawItemState.Focus) != 0) ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, Ink, back);
            }
        }
        internal InstallerWindow()
        {
            Text = "Galvevel Installer " + InstallerVersion + " · WoT EU " + Version;
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            ClientSize = new Size(866, 758); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new Font("Segoe UI", 10F); BackColor = Canvas; ForeColor = Ink; AutoScroll = true;
            var banner = new PictureBox{AccessibleName = "Galvevel EU Modpack", BackColor = Surface, Bounds = new Rectangle(24,18,818,90), SizeMode = PictureBoxSizeMode.Zoom};
            // The image is copied into a new Bitmap because an image made by Image.FromStream
            // needs its stream kept open. The copy lets both usings close, and the Disposed
            // handler frees the copy.
            using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Galvevel.Brand.png"))
            using (var image=Image.FromStream(stream)) banner.Image = new Bitmap(image);
            banner.Disposed += delegate{banner.Image.Dispose();}; Controls.Add(banner);
            AddLabel("World of Tanks game folder", new Rectangle(24,122,380,24), Ink);
            // The folder dialog opens at whatever path is typed. The path is only used when the
            // user confirms it.
            folder.SetBounds(24,151,674,29); folder.Text=@"C:\Games\World_of_Tanks_EU"; folder.BackColor=Surface; folder.ForeColor=Ink; folder.BorderStyle=BorderStyle.FixedSingle; Controls.Add(folder); var browse=ActionButton("Browse...", false); browse.SetBounds(710,146,132,33); browse.Click+=delegate{using(var d=new FolderBrowserDialog{SelectedPath=folder.Text}) if(d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath;}; Controls.Add(browse);
            AddLabel("Reticle", new Rectangle(24,190,490,24), Ink); var choice=new Panel{BackColor=Surface,Bounds=new Rectangle(24,216,490,111)};
            // Both radio buttons sit in one panel, which makes them mutually exclusive. Only brs
            // is kept as a field because the install handler reads brs.Checked.
            var standard=new RadioButton{Text="Standard Game Reticle",Checked=true,AutoSize=true,Location=new Point(13,9),ForeColor=Ink}; brs.Text="BRS (Better Reticle Size)"; brs.AutoSize=true; brs.Location=new Point(13,38); var reticleNote=new Label{Text="BRS only changes the displayed reticle size. The game still controls aiming, gun dispersion, and shot outcomes.",ForeColor=Muted,Bounds=new Rectangle(32,66,444,42)}; choice.Controls.AddRange(new Control[]{standard,brs,reticleNote}); Controls.Add(choice);
            AddLabel("Select mods", new Rectangle(24,339,490,24), Ink); modules.SetBounds(24,365,490,287); modules.BackColor=Surface; modules.ForeColor=Ink; modules.BorderStyle=BorderStyle.FixedSingle; modules.ItemHeight=20; modules.CheckOnClick=true;
            // Items are added in Labels order, so item i is module i. Every item starts checked
            // except the clock, crew book and reticle limit modules.
            for (int i=0;i<Labels.Length;i++) modules.Items.Add(Labels[i], i!=Clock && i!=CrewBooks && i!=ReticleLimit);
            Controls.Add(modules);
            var support=new Panel{Name="SupportGalvevel", BackColor=Surface, Bounds=new Rectangle(24,663,490,76)};
            // If the shell cannot open the link it throws Win32Exception. The link is then shown
            // in a read-only notice so it can be copied.
            var donate=ActionButton("Support Galvevel", true); donate.AccessibleDescription="Opens PayPal in your browser."; donate.SetBounds(344,20,134,36); donate.Click+=delegate{try{Process.Start(new ProcessStartInfo(SupportUrl){UseShellExecute=true});}catch(System.ComponentModel.Win32Exception){ShowNotice("Open PayPal","Open this link in your browser:\r\n"+SupportUrl,"Close", DialogResult.Cancel);}};
            support.Controls.Add(donate); support.Controls.Add(new Label{Text="The modpack is free. Help cover development and maintenance with an amount you choose on PayPal.", ForeColor=Muted, Bounds=new Rectangle(12,10,320,56)}); Controls.Add(support);
            AddLabel("Module details", new Rectangle(538,190,304,24), Ink); var description=AddLabel("Select a mod to see what it does.", new Rectangle(538,216,304,99), Muted); description.Name="ModuleDescription"; description.BackColor=Surface; description.Padding=new Padding(12); var preview=ActionButton("View preview", false); preview.Visible=false; preview.SetBounds(538,324,142,33); Controls.Add(preview);
            AddLabel("Personal use license", new Rectangle(538,367,304,24), Accent); var license=AddLabel("Personal, non-commercial gameplay only.\n\nSharing, uploading or selling the pack, or reusing original Galvevel content in another modpack, requires prior written permission.\n\nThird-party components follow their own licenses.", new Rectangle(538,393,304,174), Ink); license.BackColor=Surface; license.Padding=new Padding(12);
            AddLicenseButton();
            // The checked indices become the group set for Install. Any exception, including
            // validation errors, is shown as a notice with its message, and the window stays open.
            // On success ShowCompletion closes the window.
            var install=ActionButton("Install", true); install.SetBounds(682,696,160,43); install.Click+=delegate{try{ShowCompletion(Install(folder.Text,brs.Checked,new HashSet<int>(modules.CheckedIndices.Cast<int>())));}catch(Exception ex){ShowNotice("Installation could not finish", ex.Message,"Close",DialogResult.Cancel);}}; Controls.Add(install);
            // Selecting an item shows the description with the same index. The preview button
            // appears only for the three auto-claim modules.
            modules.SelectedIndexChanged+=delegate{int selected=modules.SelectedIndex; description.Text=selected<0?"Select a mod to see what it does.":Descriptions[selected]; preview.Visible=selected==PetGifts||selected==ClanRewards||selected==CrewBooks;};
            preview.Click+=delegate{switch(modules.SelectedIndex){case PetGifts:ShowRewardPreview(PetGifts,"pet-gifts");break;case ClanRewards:ShowRewardPreview(ClanRewards,"clan-rewards");break;case CrewBooks:ShowRewardPreview(CrewBooks,"crew-books");break;}};
        }
        /// <summary>
        /// Shows an embedded preview image named after the resource argument, above the module's
        /// description. The dialog is at most 1100 by 710 but shrinks to the screen's working area
        /// minus margins. For a 1366 by 728 working area it becomes 1100 by 648.
        /// </summary>
        void ShowRewardPreview(int module, string resource)
        {
            using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Galvevel.Preview."+resource+".jpg"))
            using (var image=Image.FromStream(stream))
            using (var dialog=CreateDialog(Labels[module]))
            {
                dialog.StartPosition=FormStartPosition.CenterParent;
                var work=Screen.FromControl(this).WorkingArea; dialog.ClientSize=new Size(Math.Min(1100,work.Width-64),Math.Min(710,work.Height-80)); dialog.Font=Font; dialog.MinimizeBox=false;
                var text=new Label{Text=Descriptions[module],Dock=DockStyle.Top,Height=48,Padding=new Padding(8,8,8,0)};
                var pictureView=new PictureBox{Dock=DockStyle.Fill,BackColor=Color.FromArgb(15,22,29),SizeMode=PictureBoxSizeMode.Zoom,Image=image,AccessibleName=Labels[module]};
                var close=ActionButton("Close"); close.DialogResult=DialogResult.Cancel; close.Dock=DockStyle.Right; close.Width=100;
                var panel=new Panel{Dock=DockStyle.Bottom,Height=42}; panel.Padding=new Padding(6); panel.Controls.Add(close);
                // The docked controls are added fill first. WinForms lays out docked controls from
                // the last one added, so the label and button panel take their edges first and the
                // picture gets what remains.
                dialog.Controls.Add(pictureView); dialog.Controls.Add(text); dialog.Controls.Add(panel); dialog.CancelButton=close; dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// A null backup means no existing file was replaced or removed, so no backup path is
        /// shown.
        /// </summary>
        void ShowCompletion(string backup)
        {
            ShowNotice("Installation complete", "The selected mods are installed. You can now launch the game."+(backup==null?"":"\r\n\r\nBackup folder\r\n"+backup), "Finish", DialogResult.OK);
            Close();
        }
        void ShowNotice(string title, string message, string action, DialogResult result)
        {
            using (var dialog=CreateDialog(title))
            {
                dialog.ClientSize=new Size(550,205); var text=new TextBox{Text=message,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BackColor=Surface,ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle}; text.Bounds=new Rectangle(18,18,514,122); dialog.Controls.Add(text);
                // The same button is both accept and cancel, so Enter and Escape both close with
                // the given result.
                var button=ActionButton(action, true); button.DialogResult=result; button.SetBounds(408,154,124,35); dialog.Controls.Add(button); dialog.AcceptButton=button; dialog.CancelButton=button; dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Every dialog shares the main window's font, colours and icon and cannot be resized or
        /// minimized.
        /// </summary>
        Form CreateDialog(string title)
        { return new Form{Text=title,StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=Canvas,ForeColor=Ink,Icon=Icon,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}; }
        /// <summary>
        /// Primary buttons use the accent colour with dark text. Other buttons use the surface
        /// colour with an edge-coloured border and hover.
        /// </summary>
        static Button ActionButton(string text, bool primary = false)
        { return new Button { Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = primary ? Accent : Surface, ForeColor = primary ? Canvas : Ink, FlatAppearance = {BorderColor = primary ? Accent : Edge, MouseOverBackColor = primary ? Color.FromArgb(191,244,135):Edge} }; }
        Label AddLabel(string text, Rectangle bounds, Color color) { var label=new Label{Text=text,Bounds=bounds,ForeColor=color}; Controls.Add(label); return label; }
        void AddLicenseButton()
        {
            // The whole payload is read again on each click to get the two license texts. Line
            // endings are first collapsed to LF and then expanded to CRLF, because a multiline
            // TextBox needs CRLF. Collapsing first stops existing CRLF pairs from being doubled.
            var button=ActionButton("Read full license", false); button.SetBounds(538,575,171,30); button.Click+=delegate{using(var dialog=CreateDialog("Galvevel License and Third-Party Notice")){ dialog.ClientSize=new Size(660,540); var payload=GalvevelInstaller.Payload(); var text=new TextBox{Bounds=new Rectangle(18,18,624,452),Multiline=true,ReadOnly=true,BackColor=Surface,ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle,ScrollBars=ScrollBars.Vertical, Text=Encoding.UTF8.GetString(payload["GALVEVEL-LICENSE.txt"])+"\n\n"+Encoding.UTF8.GetString(payload["LICENSES/OpenWG-Gameface-MIT.txt"])}; text.Text=text.Text.Replace("\r\n","\n").Replace("\n","\r\n"); dialog.Controls.Add(text); var ok=ActionButton("Close"); ok.DialogResult=DialogResult.Cancel; ok.SetBounds(530,483,112,36); dialog.Controls.Add(ok); dialog.CancelButton=ok; dialog.ShowDialog(this);} };
            Controls.Add(button);
        }
    }
    /// <summary>
    /// Takes the text between the nine-character "galvevel." prefix and the last underscore. For
    /// example, "galvevel.hits_viewer_1.0.wotmod" gives "hits_viewer". Names without the prefix
    /// (checked without regard to case) or without an underscore give "".
    /// </summary>
    internal static string Module(string path)
    {
        string name=Path.GetFileName(path);
        if (!name.StartsWith("galvevel.",StringComparison.OrdinalIgnoreCase)) return "";
        int dash=name.LastIndexOf('_');
        return dash<0?"":name.Substring(9,dash-9);
    }
    /// <summary>
    /// Reads every file in the embedded archive into memory, keyed by full entry path without
    /// regard to case. Directory entries have an empty Name and are skipped. Two entries that
    /// differ only in case would make ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, byte[]> Payload()
    {
        using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Galvevel.zip"))
        using (var archive=new ZipArchive(stream, ZipArchiveMode.Read))
            return archive.Entries.Where(e => e.Name.Length != 0).ToDictionary(e => e.FullName, e => { using (var input = e.Open()) using (var output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); } }, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Decides whether one payload entry is installed. Prefixed files use Module. Other .swf files
    /// keep their extension, matching Groups names such as "battle.swf", and all other files drop
    /// it.
    /// </summary>
    internal static bool Selected(string name, bool brs, HashSet<int> groups)
    {
        if (name.StartsWith("LICENSES/")) return false;
        string module=Module(name); if(module.Length==0) module=name.EndsWith(".swf")?Path.GetFileName(name):Path.GetFileNameWithoutExtension(name);
        // Reticle size files follow the BRS radio button, not a module check.
        if (module == "reticle_size") return brs;
        // The shared rewards files install when either pet gifts or clan rewards is checked.
        // Install then sets both flags in the config.
        if (module == "rewards") return groups.Contains(PetGifts) || groups.Contains(ClanRewards);
        if (module == "aim_profile" || module == "stock_reticle") return false;
        // The versioned name is mapped to its Groups name, and anything inside a post_battle
        // folder joins that group whatever its file name.
        if (module == "net.openwg.gameface_1.2.2") module="net.openwg.gameface"; if(name.Contains("/post_battle/")) module="post_battle";
        // Group indices match Labels and the list's checked indices. The PetGifts and ClanRewards
        // groups are empty because those two modules install through the shared rewards files.
        for (int i=0;i<Groups.Length;i++) if (Groups[i].Contains(module)) return groups.Contains(i); return false;
    }
    /// <summary>
    /// Resolves a relative payload path under root and rejects it unless the result starts with
    /// root plus a separator. For example, "../x" from C:\Games\G resolves to C:\Games\x and is
    /// rejected, and so is a sibling such as C:\Games\G2. It then checks the path and each existing
    /// ancestor, up to the drive, for reparse points. Root must not end with a separator.
    /// </summary>
    internal static string SafePath(string root, string relative)
    {
        string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("The file is outside the game folder.");
        for(string current=full;current!=null;current=Path.GetDirectoryName(current)) if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("The installation path contains a file system link.\n"+current);
        return full;
    }
    internal static string Install(string root, bool brs, HashSet<int> groups)
    {
        // Trailing separators are trimmed so that SafePath's root-plus-separator test matches.
        root=Path.GetFullPath(root.Trim()).TrimEnd(Path.DirectorySeparatorChar); string versionFile=SafePath(root,"version.xml");
        if(!File.Exists(SafePath(root,"WorldOfTanks.exe"))||!File.Exists(versionFile)) throw new IOException("Select the World of Tanks folder that contains WorldOfTanks.exe.");
        XDocument version=XDocument.Load(versionFile);
        // The first space-separated token of the version element must equal "v." plus Version, and
        // the realm element must read EU.
        if(version.Root.Element("version").Value.Trim().Split(' ')[0]!="v."+Version || version.Root.Element("meta").Element("realm").Value.Trim()!="EU") throw new IOException("This pack requires WoT EU version " + Version + ".");
        // A game process counts as blocking if its executable is inside this folder. If its path
        // cannot be read, it is treated as blocking. Each process object is disposed in finally.
        if(Process.GetProcessesByName("WorldOfTanks").Any(p=>{try{return p.MainModule.FileName.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}catch(System.ComponentModel.Win32Exception){return true;}finally{p.Dispose();}})) throw new IOException("Close the game before installing.");
        // Keys are payload-relative paths. A byte array means write and null means delete.
        var payload=Payload(); var changes=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        // Any .wotmod in the mods folder whose module name belongs to this pack is first marked
        // for deletion. A selected payload entry with the same key later replaces the null with
        // its bytes, so unchecked modules are removed.
        var owned=new HashSet<string>(payload.Keys.Select(Module).Where(s=>s.Length>0),StringComparer.OrdinalIgnoreCase){"hits_menu","aim_profile","stock_reticle"};
        string modsRoot=SafePath(root,ModPath.TrimEnd('/')); if(Directory.Exists(modsRoot)) foreach(string path in Directory.GetFiles(modsRoot,"*.wotmod")) if(owned.Contains(Module(path))) changes[ModPath+Path.GetFileName(path)]=null;
        foreach(var item in payload) { string target=SafePath(root,item.Key); bool selected=Selected(item.Key,brs,groups);
            // The rewards config is merged into the existing file, or into the payload default if
            // there is none. Only the enabled, pet and clan keys are set, and all other keys are
            // kept.
            if(item.Key==RewardsConfig && selected){ var json=new JavaScriptSerializer(); var current=json.Deserialize<Dictionary<string,object>>(File.Exists(target)?File.ReadAllText(target):Encoding.UTF8.GetString(item.Value)); if(current==null) throw new IOException("Invalid reward settings file.\n"+target); current["enabled"]=true; current["pet"]=groups.Contains(PetGifts); current["clan"]=groups.Contains(ClanRewards); changes[item.Key]=Encoding.UTF8.GetBytes(json.Serialize(current)); continue; }
            // Existing settings under Config are left untouched, except the two reticle settings
            // files, which are rewritten when selected.
            if(item.Key.StartsWith(Config) && File.Exists(target) && !item.Key.EndsWith("/reticle_size.json") && !item.Key.EndsWith("/reticle_limit.json")) continue;
            // For an existing res_mods file: if it matches the payload byte for byte, it is kept
            // when selected and deleted when not. If it differs and is selected, install stops
            // before anything changes. If it differs and is not selected, it is left alone.
            if(item.Key.StartsWith("res_mods/") && File.Exists(target)){
                if(File.ReadAllBytes(target).SequenceEqual(item.Value)){ if(!selected) changes[item.Key]=null; } else if(selected) throw new IOException("Another version or mod has installed this file. Move it to a backup folder before installing.\n"+target);
            } else if(selected) changes[item.Key]=item.Value;
        }
        // The timestamp plus eight GUID hex characters gives a unique name. The folder is only
        // created if some existing file is copied into it.
        string backup=SafePath(root,"Galvevel-varukoopiad/"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
        // Every existing file that will be overwritten or deleted is copied before any change is
        // made. The copy keeps the same relative path under the backup folder.
        foreach(var change in changes) { string source=SafePath(root,change.Key); if(File.Exists(source)) { string copy=SafePath(backup,change.Key); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(source,copy); } }
        var written=new List<string>();
        // Each key is recorded before its operation, so a write or delete that fails is also
        // rolled back. On failure, keys are undone newest first: a file is restored from its
        // backup copy if one exists, otherwise it was new and is deleted. The original exception
        // is then rethrown.
        try { foreach(var change in changes) { string target=SafePath(root,change.Key); if(change.Value!=null) Directory.CreateDirectory(Path.GetDirectoryName(target)); written.Add(change.Key); if(change.Value==null) File.Delete(target); else File.WriteAllBytes(target,change.Value); } }
        catch { foreach(string key in written.AsEnumerable().Reverse()) { string target=SafePath(root,key),copy=SafePath(backup,key); if(File.Exists(copy))File.Copy(copy,target,true);else File.Delete(target); } throw; }
        return Directory.Exists(backup)?backup:null;
    }
}
