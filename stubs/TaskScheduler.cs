// Stand-in for the Windows Task Scheduler service (COM Schedule.Service), with only the members
// that TrayRecovery.cs calls. Tasks persist across runs as one XmlSerializer file per task in the
// folder Tasks beside the exe. It does not run tasks on their triggers.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

/// <summary>
/// TaskService only makes the store folder and hands out fresh folders and definitions, while
/// TaskFolder and RegisteredTask share the static Store path and serializer; Connect must run
/// first, because File.Create fails when the Tasks folder is missing.
/// </summary>
[ProgId("Schedule.Service")]
public class TaskService {
    public void Connect() {
        Directory.CreateDirectory(TaskFolder.Store);
    }

    /// <summary>
    /// The path is ignored here, so every name shares one store, unlike the service, which opens
    /// the named folder.
    /// </summary>
    public TaskFolder GetFolder(string path) {
        return new TaskFolder();
    }

    public TaskDefinition NewTask(int flags) {
        return new TaskDefinition();
    }
}

public class TaskFolder {
    internal static readonly string Store = Path.Combine(Path.GetDirectoryName(typeof(TaskFolder).Assembly.Location), "Tasks");
    internal static readonly XmlSerializer Format = new XmlSerializer(typeof(RegisteredTask));

    internal static string File(string name) {
        return Path.Combine(Store, name + ".xml");
    }

    // A missing task throws FileNotFoundException, as COM interop surfaces 0x80070002.
    public RegisteredTask GetTask(string name) {
        using (var stream = System.IO.File.OpenRead(File(name))) {
            var task = (RegisteredTask)Format.Deserialize(stream);
            task.Name = name;
            return task;
        }
    }

    /// <summary>
    /// A missing task is no error here because File.Delete skips absent files, whereas the
    /// service's DeleteTask fails.
    /// </summary>
    public void DeleteTask(string name, int flags) {
        System.IO.File.Delete(File(name));
    }

    public RegisteredTask RegisterTaskDefinition(string name, TaskDefinition definition, int flags, string userId, string password, int logonType, string sddl) {
        var task = new RegisteredTask { Name = name, Definition = definition };
        task.Save();
        return task;
    }
}

public class RegisteredTask {
    [XmlIgnore] public string Name;
    public int State = 3;
    public TaskDefinition Definition = new TaskDefinition();

    public void Stop(int flags) {
        State = 3;
        Save();
    }

    internal void Save() {
        using (var stream = System.IO.File.Create(TaskFolder.File(Name))) TaskFolder.Format.Serialize(stream, this);
    }
}

public class TaskDefinition {
    public RegistrationInfo RegistrationInfo = new RegistrationInfo();
    public TaskPrincipal Principal = new TaskPrincipal();
    public TaskSettings Settings = new TaskSettings();
    public TaskItems<TaskTrigger> Triggers = new TaskItems<TaskTrigger>();
    public TaskItems<TaskAction> Actions = new TaskItems<TaskAction>();
}

public class RegistrationInfo {
    public string Description;
}

public class TaskPrincipal {
    public string UserId;
    public int LogonType;
    public int RunLevel;
}

public class TaskSettings {
    public int MultipleInstances;
    public bool StartWhenAvailable;
    public bool DisallowStartIfOnBatteries;
    public bool StopIfGoingOnBatteries;
    public string ExecutionTimeLimit;
}

public class TaskItem {
    public int Type;
}

// A COM collection: Item counts from 1.
public class TaskItems<T> where T : TaskItem, new() {
    [XmlElement("Item")] public List<T> Items = new List<T>();

    public int Count {
        get { return Items.Count; }
    }

    public T Create(int type) {
        var item = new T { Type = type };
        Items.Add(item);
        return item;
    }

    public T Item(int index) {
        return Items[index - 1];
    }
}

public class TaskTrigger : TaskItem {
    public string StartBoundary;
    public TaskRepetition Repetition = new TaskRepetition();
}

public class TaskRepetition {
    public string Interval;
}

public class TaskAction : TaskItem {
    public string Path;
    public string Arguments;
    public string WorkingDirectory;
}
