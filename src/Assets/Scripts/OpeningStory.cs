/*
 * Runs a branching dialogue for an opening chapter and keeps its progress in a save state mirrored
 * to a JSON checkpoint file. The constructor builds a table of extra nodes from Resources, then
 * reads the checkpoint or creates fresh state. Begin, BeginFaculty and BeginArrival start a talk,
 * and Answer and Next walk the nodes through Present, which sets flags and raises Spoken. Ending a
 * talk, collecting tins, marking targets and moving location all update the state and call Store,
 * which writes the file and raises Changed.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

public sealed class OpeningStory
{
    const string ArrivalPath = "Opening/ManufactoryArrival";
    public readonly OpeningBook Book;
    public readonly FacultyBook05 FacultyBook;
    readonly string path;
    readonly bool fullCampaign;
    internal ManufactoryArrivalBook ArrivalBook { get; private set; }
    /// <summary>
    /// Null whenever State is not a FacultySave05.
    /// </summary>
    internal ManufactoryArrivalState Arrival => Faculty?.arrival;
    public OpeningSave State { get; private set; }
    public FacultyProgress05 Faculty => (State as FacultySave05)?.faculty;
    /// <summary>
    /// Runs from the constructor before any state exists. Dictionary.Add throws on a repeated id,
    /// so node ids must be unique across the faculty book, the arrival book and the three workshop
    /// dialogues. The workshop files load whenever a faculty book is given, campaign or not, and a
    /// missing or empty one aborts construction.
    /// </summary>
    void LoadFacultyNodes()
    {
        if (FacultyBook == null) return;
        foreach (var n in FacultyBook.nodes) facultyNodes.Add(n.id, n);
        if (fullCampaign)
        {
            var text = Resources.Load<TextAsset>(ArrivalPath);
            if (!text)
                throw new InvalidDataException("Missing Manufactory gate story");
            ArrivalBook = JsonUtility.FromJson<ManufactoryArrivalBook>(text.text);
            foreach (var n in ArrivalBook.nodes) facultyNodes.Add(n.id, n);
        }
        foreach (var dialogue in new[] { "Opening/Packing08", "Opening/Marking08", "Opening/Warehouse09" })
        {
            var text = Resources.Load<TextAsset>(dialogue);
            if (!text)
                throw new InvalidDataException("Missing workshop dialogue " + dialogue);
            var extra = JsonUtility.FromJson<FacultyBook05>(text.text);
            if (extra?.nodes == null || extra.nodes.Length == 0)
                throw new InvalidDataException("Empty workshop dialogue " + dialogue);
            foreach (var n in extra.nodes) facultyNodes.Add(n.id, n);
        }
    }
    public OpeningNode Line { get; private set; }
    public bool Talking => Line != null;
    /// <summary>
    /// Zero for a line without options: Next only works at zero and Answer only below this count.
    /// </summary>
    public int ChoiceCount => Line?.opts?.Length ?? 0;
    public event Action Changed;
    public event Action<int> Spoken;
    /// <summary>
    /// Returns null for no path, unreadable JSON or any broken rule, so the constructor falls back
    /// to Fresh. The rules are: schema 1, targetMask within the four bits Target can set, hall
    /// implying gate, lumos and broom, inside implying gate, and faculty saves carrying faculty
    /// progress; for example targetMask 16 is rejected.
    /// </summary>
    internal static OpeningSave ReadCheckpoint(string path, bool faculty)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var text = File.ReadAllText(path);
            var value = faculty
                ? (OpeningSave)JsonUtility.FromJson<FacultySave05>(text)
                : JsonUtility.FromJson<OpeningSave>(text);
            return value != null
                && value.schema == 1
                && value.targetMask >= 0 && value.targetMask < 16
                && (!value.hall || (value.gate && value.lumos && value.broom))
                && (!value.inside || value.gate)
                && (!faculty || ((FacultySave05)value).faculty != null)
                ? value
                : null;
        }
        catch (Exception error)
        {
            Debug.LogWarning("Сохранение не прочитано: " + error.GetType().Name);
            return null;
        }
    }
    public OpeningStory(OpeningBook book, string savePath, FacultyBook05 facultyBook = null, bool campaign = false, bool resume = true)
    {
        Book = book;
        path = savePath;
        FacultyBook = facultyBook;
        fullCampaign = campaign;
        LoadFacultyNodes();
        // With resume off, the file is ignored but stays on disk until the next Store overwrites
        // it.
        OpeningSave loaded = resume ? ReadCheckpoint(path, FacultyBook != null) : null;
        State = loaded ?? Fresh();
        Faculty?.EnsureLaterWorkshops();
        // Replaces arrival progress that is missing or cannot be entered.
        if (fullCampaign && (Faculty.arrival == null || !Faculty.arrival.CanEnter))
            Faculty.arrival = ManufactoryArrivalState.Migrate(Faculty, Faculty.arrival);
    }
    /// <summary>
    /// A full campaign starts with empty faculty progress. A faculty-only story starts with the
    /// opening flags already set, and a plain story starts with a blank OpeningSave.
    /// </summary>
    OpeningSave Fresh() => fullCampaign
        ? new FacultySave05 { faculty = new FacultyProgress05 { arrival = new ManufactoryArrivalState() } }
        : FacultyBook != null ? new FacultySave05 { gate = true, hall = true, lumos = true, broom = true } : new OpeningSave();
    readonly System.Collections.Generic.Dictionary<int, OpeningNode> facultyNodes = new System.Collections.Generic.Dictionary<int, OpeningNode>();
    public void Store()
    {
        TryWriteCheckpoint();
        Changed?.Invoke();
    }

    /// <summary>
    /// Reports false while a line is showing, so nothing is written mid-talk.
    /// </summary>
    internal bool TrySaveCheckpoint() => !Talking && TryWriteCheckpoint();

    /// <summary>
    /// Writes to a uniquely named temp file beside the target, flushes it to disk, then swaps it
    /// in, so the target holds either the old or the new save. tempPath is set only once the file
    /// exists and cleared after the swap, so finally deletes only a leftover temp file.
    /// </summary>
    bool TryWriteCheckpoint()
    {
        if (string.IsNullOrEmpty(path)) return false;
        string tempPath = null;
        try
        {
            string destination = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(State));
            string nextPath = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var output = new FileStream(nextPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                tempPath = nextPath;
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            // File.Replace needs an existing destination; the first save uses Move instead.
            if (File.Exists(destination)) File.Replace(tempPath, destination, null);
            else File.Move(tempPath, destination);
            tempPath = null;
            return true;
        }
        catch (Exception error)
        {
            Debug.LogWarning("Не удалось сохранить игру: " + error.Message);
            return false;
        }
        finally
        {
            if (tempPath != null)
                try { File.Delete(tempPath); }
                catch (Exception cleanup)
                { Debug.LogWarning("Не удалось удалить временный файл сохранения: " + cleanup.Message); }
        }
    }
    /// <summary>
    /// Wipes progress and any open talk, then saves at once.
    /// </summary>
    public void Restart()
    {
        State = Fresh();
        Line = null;
        Store();
    }

    /// <summary>
    /// Only in a full campaign and outside a talk. The mask round-trips through
    /// OpeningCampaignProgress, and a rejected index leaves the state and file untouched.
    /// </summary>
    internal bool CollectFounderTin(int index)
    {
        if (!fullCampaign || Talking) return false;
        var campaign = OpeningCampaignProgress.FromMask(State.founderMask);
        if (!campaign.Collect(index)) return false;
        State.founderMask = campaign.Mask;
        Store();
        return true;
    }

    /// <summary>
    /// Rebuilt from the current flags on every read; nothing is cached.
    /// </summary>
    internal OpeningCampaignProgress CampaignProgress
    {
        get
        {
            var progress = OpeningCampaignProgress.FromMask(State.founderMask);
            return progress.Advance(
                State.gate, State.hall, Faculty?.worksReached == true, Faculty?.phase == FacultyPhase05.Complete,
                Faculty?.packing?.Done == true, Faculty?.marking?.Done == true, Faculty?.warehouse?.Done == true, Faculty?.warehouse?.dispatch?.BattlefieldReady == true,
                Faculty?.finale?.checkpoint ?? 0);
        }
    }

    /// <summary>
    /// Needs a faculty book and no save path, so the replaced state can never reach disk. Changed
    /// is not raised.
    /// </summary>
    internal void PhotoChapter(bool filling)
    {
        if (FacultyBook == null || path != null) throw new InvalidOperationException("Requires isolated photo story");
        State = Fresh();
        if (filling) ((FacultySave05)State).faculty = FacultyProgress05.AtStage4();
        Line = null;
    }
    /// <summary>
    /// Ids below 645, or any id without a faculty book, come from Book; others must be in the node
    /// table or the call throws. Flag side effects run before Spoken, so listeners see the updated
    /// state.
    /// </summary>
    void Present(int id)
    {
        OpeningNode line;
        if (FacultyBook == null || id < 645) line = Book.At(id);
        else if (!facultyNodes.TryGetValue(id, out line))
            throw new InvalidDataException("Faculty line " + id);
        Line = line;
        if (id == 470) State.lumos = true;
        if (id == 472) State.broom = true;
        Faculty?.OnPresented(id);
        // Marks the map once and saves straight away, even though the talk continues.
        if (id == 1116 && Arrival != null && !Arrival.map)
        {
            Arrival.map = true;
            Store();
        }
        Spoken?.Invoke(id);
    }
    public bool Begin(bool director)
    {
        // The director talk needs the gate passed, the player inside and the hall not yet done;
        // the other talk needs neither gate nor inside.
        if (Talking || (director && (!State.gate || !State.inside || State.hall)) ||
            (!director && (State.gate || State.inside))) return false;
        Present(director ? 462 : 436);
        return true;
    }
    internal bool BeginFaculty(int first)
    {
        if (Talking || State.inside || Faculty == null || !Faculty.CanBegin(first)) return false;
        Present(first);
        return true;
    }

    internal bool BeginArrival(int first)
    {
        // The arrival talk opens only after the hall is done and while outside.
        if (!fullCampaign || Talking || State.inside || !State.hall || Arrival == null || !Arrival.CanBegin(first)) return false;
        Present(first);
        return true;
    }

    public bool Answer(int index)
    {
        if (!Talking || index < 0 || index >= ChoiceCount) return false;
        // Replies are recorded from Line.id before Present replaces Line.
        if (Line.id == 438) State.gateReply = index;
        if (Line.id == 466) State.hallReply = index;
        Faculty?.OnAnswer(Line.id, index);
        if (Line.id == 1112) Arrival.reply = index;
        Present(Line.to[index]);
        return true;
    }
    /// <summary>
    /// Following a next link does not save. Only a line with next 0 ends the talk, sets the end
    /// flags, clears Line and stores.
    /// </summary>
    public bool Next()
    {
        if (!Talking || ChoiceCount > 0) return false;
        // Kept because Line is cleared below.
        int finished = Line.id;
        if (Line.next != 0)
        {
            Present(Line.next);
            return true;
        }
        if (finished == 444) State.gate = true;
        if (finished == 477) State.hall = true;
        Faculty?.EndTalk(finished);
        Arrival?.End(finished);
        Line = null;
        Store();
        return true;
    }
    public bool Target(int id)
    {
        // Ids 0 to 3, each accepted once; for example Target(2) sets bit 4, keeping the mask under
        // 16 as ReadCheckpoint demands.
        if (id < 0 || id > 3 || (State.targetMask & (1 << id)) != 0) return false;
        State.targetMask |= 1 << id;
        Store();
        return true;
    }
    /// <summary>
    /// Saves on every call, even when the value is unchanged.
    /// </summary>
    public void Location(bool inside)
    {
        State.inside = inside;
        Store();
    }
}
