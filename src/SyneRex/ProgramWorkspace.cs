/*
 * Creates a blank project document, decides whether a project holds only default content, cuts a
 * project into per-component JSON strings for a scope, and diffs two projects into field-level
 * rows. Compare passes each side through CanonicalTaskNames and ProgramMirrorData.Split. It then
 * parses each component back into a node, strips homing fields, and runs Normalize on both sides
 * before Visit walks them. CanonicalTaskNames works on a deep clone and Normalize on freshly
 * parsed nodes, so neither touches the caller's objects.
 */
using System.Globalization; using System.Text; using System.Text.Json.Nodes; using System.Text.RegularExpressions;
namespace SyneRex;
static class ProgramWorkspace
{
    internal static readonly Guid EmptyTemplateId=Guid.Parse("9da508ca-6d16-4b0b-8055-363953235b01");
    /// <summary>
    /// Eleven slots, indexes 0 to 10, each named "Task i" with empty lists, so IsBlank returns true
    /// for the result.
    /// </summary>
    internal static JsonObject EmptyProject()=>new() { ["FormatVersion"]=(JsonNode)9,
        ["Programs"]=new JsonArray(Enumerable.Range(0,11).Select(i=>(JsonNode)new JsonObject{["ProgramIndex"]=i,["Name"]=$"Task {i}",["Operations"]=new JsonArray(),["Functions"]=new JsonArray()}).ToArray()),
        ["Points"]=new JsonArray(), ["DisplayNames"]=new JsonObject() };
    internal static bool IsBlank(JsonObject project)
    {
        if (project["Points"] is JsonArray {Count:>0}) return false;
        foreach (var task in project["Programs"] as JsonArray ?? new JsonArray())
        {
            // A task is content if it has a real operation, any function, or a name that is not
            // the default for its index.
            if (HasOperations(task?["Operations"])||(task?["Functions"] as JsonArray)?.Count>0 ||!DefaultTaskName(task?["Name"]?.ToString()??"",task?["ProgramIndex"]?.GetValue<int>())) return false;
        }
        // Cloned so that removing default aliases below does not alter the caller's DisplayNames.
        var names=project["DisplayNames"]?.DeepClone();
        foreach (string key in new[]{"Programs","ProgramsEn"}) if (names?[key] is JsonObject aliases)
            foreach (var (name,value) in aliases.ToArray())
                if (name.StartsWith("Program",StringComparison.Ordinal)&&int.TryParse(name[7..],out int index)&&DefaultTaskName(value?.ToString()??"",index)) aliases.Remove(name);
        return !HasOperations(project["Operations"])&&!HasNamedValue(names);
    }
    /// <summary>
    /// Bare END and TASK_END entries count as empty; any other type, or a non-blank Label or Mark,
    /// is content.
    /// </summary>
    static bool HasOperations(JsonNode? node)=>node is JsonArray a&&a.Any(op=>op?["Type"]?.ToString() is not (null or"" or"END"or"TASK_END")||!string.IsNullOrWhiteSpace(op?["Label"]?.ToString())||!string.IsNullOrWhiteSpace(op?["Mark"]?.ToString()));
    static bool HasNamedValue(JsonNode? node)=>node is JsonObject o ? o.Any(pair=>HasNamedValue(pair.Value)) :
        node is JsonArray a ? a.Any(HasNamedValue) : node != null && !string.IsNullOrWhiteSpace(node.ToString());
    internal static bool DefaultTaskName(string value,int? task=null)
    {
        if (string.IsNullOrWhiteSpace(value)||(task==10&&(value.Trim()=="指令测试"||value.Trim()=="Instruction Test"))) return true;
        // When a task index is given, the trailing number must equal it, so "slot 07" is default
        // for task 7 but "Task 8" is not.
        return Regex.IsMatch(value.Trim(),"^(?:Task\\s*|Program\\s*|任务\\s*|程序\\s*|Slot\\s*)\\d+$",RegexOptions.IgnoreCase)
            &&(!task.HasValue||int.TryParse(Regex.Match(value.Trim(),@"\d+$").Value,out int index)&&index==task.Value);
    }
    /// <summary>把一段工作区数据按范围拆成"部件名 → 子树 JSON"。整机范围另带像素脉冲比例、
    /// ROI 配置与仿射标定。</summary>
    internal static Dictionary<string,string> Components(JsonObject project,ProgramDataScope scope,int task)
    {
        var parts=ProgramMirrorData.Split(project);
        // && binds tighter than ||, so Task scope keeps only "Slot:{task}", Points scope only
        // "Points", and Machine scope removes nothing.
        foreach (var key in parts.Keys.ToArray()) if (scope==ProgramDataScope.Task&&key!=$"Slot:{task}"||scope==ProgramDataScope.Points&&key!="Points") parts.Remove(key);
        if (scope==ProgramDataScope.Machine) foreach (string key in new[]{"PixelPulseRatio","RoiConfiguration","AffineCalibration"})
            if (project[key] is JsonNode node) parts[key]=node.ToJsonString();
        return parts;
    }
    internal static IReadOnlyList<ProgramDifference> Compare(JsonObject database,JsonObject mcu)
    {
        var rows=new List<ProgramDifference>();
        // Canonicalizing first lets a name stored as a task Name on one side match the same name
        // stored in DisplayNames on the other.
        var dbParts=ProgramMirrorData.Split(CanonicalTaskNames(database));
        var mcuParts=ProgramMirrorData.Split(CanonicalTaskNames(mcu));
        // 系统设置中的回零工况不参与比较。
        foreach (string key in dbParts.Keys.Union(mcuParts.Keys).OrderBy(key=>key,StringComparer.Ordinal))
        {
            // A component absent on one side is compared as null, which Visit prints as "—".
            JsonNode? dbNode=dbParts.TryGetValue(key,out string? a)?JsonNode.Parse(a):null;
            JsonNode? mcuNode=mcuParts.TryGetValue(key,out string? b)?JsonNode.Parse(b):null;
            if (key=="SystemSettings") foreach (JsonObject node in new[]{dbNode,mcuNode}.OfType<JsonObject>())
                foreach (string name in new[]{"MotorHomeEnabled","MotorHomeRateHz","MotorHomeMaxTravel","MotorPostResetPosition",
                    "MultiAxisAuxMotorHomeEnabled","MultiAxisAuxMotorHomeRateHz","MultiAxisAuxMotorHomeMaxTravel","MultiAxisAuxMotorPostResetPosition"}) node.Remove(name);
            Normalize(dbNode);Normalize(mcuNode);Visit(key,"",dbNode,mcuNode,rows);
        }
        return rows;
    }
    /// <summary>把任务名并入 DisplayNames 的中英文两侧(默认名字记为空串),并去掉任务自身的 Name。</summary>
    internal static JsonObject CanonicalTaskNames(JsonObject source)
    {
        JsonObject project=source.DeepClone().AsObject();
        JsonObject? names=project["DisplayNames"] as JsonObject;
        foreach (JsonObject task in (project["Programs"] as JsonArray??new JsonArray()).OfType<JsonObject>())
        {
            int index=task["ProgramIndex"]!.GetValue<int>();
            string programKey=$"Program{index}";
            string zh=names?["Programs"]?[programKey]?.ToString()??"";
            string en=names?["ProgramsEn"]?[programKey]?.ToString()??"";
            string programName=task["Name"]?.ToString()??"";
            if (DefaultTaskName(zh,index))zh="";
            if (DefaultTaskName(en,index))en="";
            // The task's Name is used only when both aliases are empty or default: task 2 named
            // "Cutter" with no aliases yields Programs.Program2 "Cutter" and ProgramsEn.Program2
            // "".
            if (zh.Length==0&&en.Length==0&&!DefaultTaskName(programName,index)) zh=programName;
            if (names==null) project["DisplayNames"]=names=new JsonObject();
            foreach ((string side,string value) in new[]{("Programs",zh),("ProgramsEn",en)})
            {
                // Both sides are always written, even with empty values, so every task index has
                // entries in both alias maps.
                if (names[side] is not JsonObject aliases) names[side]=aliases=new JsonObject();
                aliases[programKey]=value;
            }
            task.Remove("Name");
        }
        return project;
    }
    /// <summary>比较前抹平两侧语义相同、写法不同的节点(默认任务名、定时器动作、空操作表、
    /// 数值写法),真实配置差异照常上报。</summary>
    static void Normalize(JsonNode? value)
    {
        if (value is JsonObject op)
        {
            // Objects carrying ProgramIndex are tasks; their default names are blanked and their
            // Points are left out of the comparison.
            if (op.ContainsKey("ProgramIndex") && DefaultTaskName(op["Name"]?.ToString()??"", op["ProgramIndex"]?.GetValue<int>())) op["Name"]="";
            if (op.ContainsKey("ProgramIndex")) op.Remove("Points");
            if (op["Type"]?.ToString()=="TIMER_START"&&op["Parameters"]is JsonObject parameters)
            {
                // A missing action counts as START and case is ignored; preset_ms is dropped for
                // other actions so a leftover preset does not show as a difference.
                string action=parameters["action"]?.ToString().ToUpperInvariant()??"START";
                parameters["action"]=action;
                if (action!="START") parameters.Remove("preset_ms");
            }
            // An empty operation list is made equal to one holding a single bare END entry.
            if (op["Operations"] is JsonArray { Count:0 } operations)
                operations.Add(new JsonObject { ["Type"]="END",["Mark"]="",["Label"]="",
                    ["Parameters"]=new JsonObject() });
            if (op["Parameters"] is JsonObject p)
            {
                foreach ((string key,JsonNode? item) in p.ToArray())
                {
                    // Values become invariant G29 strings, so 1.50 and "1.500" both give "1.5" and
                    // "1e3" gives "1000"; keys containing "mark" are skipped so text like "007" is
                    // not turned into "7".
                    if (!key.Contains("mark",StringComparison.OrdinalIgnoreCase)
                        && item is JsonValue
                        && decimal.TryParse(item.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out decimal number))
                        p[key]=number.ToString("G29",CultureInfo.InvariantCulture);
                }
            }
            foreach ((string _,JsonNode? child) in op.ToArray()) Normalize(child);
        }
        else if (value is JsonArray a) foreach (JsonNode? child in a) Normalize(child);
    }
    static void Visit(string component,string field,JsonNode? a,JsonNode? b,List<ProgramDifference> result)
    {
        if (ProgramMirrorData.Equivalent(a,b)) return;
        // Objects are walked over the ordinal-sorted union of keys with dotted paths such as
        // "Parameters.speed"; a key missing on one side arrives as null.
        if (a is JsonObject oa&&b is JsonObject ob) {foreach (string key in oa.Select(p=>p.Key).Union(ob.Select(p=>p.Key)).OrderBy(k=>k,StringComparer.Ordinal)) Visit(component,string.IsNullOrEmpty(field)?key:field+"."+key,oa[key],ob[key],result);return;}
        // Array positions are reported 1-based, e.g. "Operations[2].Type", with the shorter array
        // padded by null.
        if (a is JsonArray aa&&b is JsonArray ba) {for (int i=0;i<Math.Max(aa.Count,ba.Count);i++) Visit(component,$"{field}[{i+1}]",i<aa.Count?aa[i]:null,i<ba.Count?ba[i]:null,result);return;}
        result.Add(new ProgramDifference(component,field,a?.ToString()??"—",b?.ToString()??"—"));
    }
}
