/*
 * Manages teacher and student classrooms held in a Firebase-style store reached through
 * PrimeFirebase, and keeps the device's own role in Preferences. Every remote read follows one
 * convention: a null result means the request failed, and the literal text "null" means the node
 * does not exist. A teacher activates a code, which claims teachers/{uid}/code, and
 * RestoreMyClassesAsync then rebuilds the local class list from teacher_classes/{code}.
 * CreateClassAsync writes a classroom and its index entry together, and LoadClassAsync reads a
 * whole classroom into a ranked roster. A student joins through JoinCoreAsync, which takes over
 * same-name records and then pushes progress with SyncProgressAsync; StillMemberAsync later clears
 * local membership once the server record is gone.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using MelreVan.Subscription;

namespace MelreVan.Services;

/// <summary>المعلّم ⇄ الفصول الافتراضية (Firebase: classrooms/{CODE}).
/// كود المعلّم يجب أن يكون مفعّلاً قبل أن يقدر إنشاء الفصول.</summary>
public sealed class ClassroomService
{
    /// <summary>
    /// Single shared instance; the real state lives in Preferences and on the server, not in
    /// fields, apart from ClassWasDeleted.
    /// </summary>
    public static ClassroomService Instance { get; } = new();
    /// <summary>
    /// 31 characters, so a six-character code has 31^6 = 887,503,681 possible values.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // بدون O/0 و I/1 و L
    /// <summary>طابع زمن الخادم (Firebase)</summary>
    static readonly object ServerTime = new Dictionary<string, string> { [".sv"] = "timestamp" };

    /// <summary>
    /// Returned whenever a remote call yields null, meaning the request itself failed.
    /// </summary>
    const string OfflineMsg = "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة";

    static PrimeFirebase Fb => PrimeFirebase.Shared;

    // تفضيلات
    const string TeacherKey = "class_teacher";
    /// <summary>
    /// Stored as a JSON array of MyClass records and rewritten whole by SaveMyClasses.
    /// </summary>
    const string MyClassesKey = "class_my_classes";   // [{Code, Name}]
    const string JoinedCodeKey = "class_joined_code";
    const string JoinedNameKey = "class_joined_name";
    const string StudentNameKey = "class_student_name";

    /// <summary>
    /// Teacher status is only the presence of a non-empty stored code, so SignOutTeacher ends it by
    /// removing the key.
    /// </summary>
    public bool IsTeacher => Preferences.Default.Get(TeacherKey, "").Length > 0;

    string TeacherCode => Preferences.Default.Get(TeacherKey, "");

    /// <summary>
    /// An empty stored value becomes null, so callers test membership with a null check.
    /// </summary>
    public string? JoinedCode => Preferences.Default.Get(JoinedCodeKey, "") is { Length: > 0 } c ? c : null;
    public string JoinedClassName => Preferences.Default.Get(JoinedNameKey, "");
    public string StudentName => Preferences.Default.Get(StudentNameKey, "");

    public IReadOnlyList<MyClass> MyClasses
    {
        get
        {
            // A stored JSON null deserializes to null and becomes a new empty list; corrupt JSON
            // also yields an empty list instead of throwing.
            try { return JsonSerializer.Deserialize<List<MyClass>>(Preferences.Default.Get(MyClassesKey, "[]")) ?? new(); }
            catch { return Array.Empty<MyClass>(); }
        }
    }
    void SaveMyClasses(IEnumerable<MyClass> list) =>
        Preferences.Default.Set(MyClassesKey, JsonSerializer.Serialize(list.ToList()));

    /// <summary>
    /// Trims, upper-cases and keeps only letters and digits, e.g. " ab-12 cd " becomes "AB12CD".
    /// </summary>
    static string Clean(string code) =>
        new(code.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // ═══ تفعيل كود المعلّم ═══
    public async Task<(bool ok, string msg)> ActivateTeacherAsync(string rawCode)
    {
        // The length is checked after cleaning, so "a-b-c" becomes "ABC" and is rejected.
        var code = Clean(rawCode);
        if (code.Length < 4) return (false, "أدخل كود المعلّم");
        var uid = await Fb.UidAsync();
        if (uid == null) return (false, OfflineMsg);

        var json = await Fb.GetJsonAsync($"teacher_codes/{code}");
        if (json == null) return (false, OfflineMsg);
        if (json == "null") return (false, "كود المعلّم غير صحيح");
        using (var doc = JsonDocument.Parse(json))
        {
            var root = doc.RootElement;
            // Only a JSON true counts; a missing field, false, or the string "true" all reject the
            // code.
            if (!root.TryGetProperty("active", out var a) || a.ValueKind != JsonValueKind.True)
                return (false, "هذا الكود موقوف");
            // Expiry is optional and an unparsable value is ignored; dates are compared by day, so
            // a code expiring today is still accepted.
            if (root.TryGetProperty("expiry", out var ex) && DateTime.TryParse(ex.GetString(), out var d) && d.Date < DateTime.Today)
                return (false, "انتهت صلاحية كود المعلّم");
        }
        // The server claim is written before the local preference, so a failed write leaves the
        // device without teacher status.
        if (!await Fb.PutJsonAsync($"teachers/{uid}/code", code))
            return (false, "تعذّر حفظ تفعيل المعلّم");
        Preferences.Default.Set(TeacherKey, code);
        // The result is ignored here; a false result has already signed the teacher out locally.
        await RestoreMyClassesAsync();               // استعادة فصوله من الخادم
        return (true, "تم تفعيل حساب المعلّم");
    }

    /// <summary>
    /// Only local state is cleared; the server's teachers/{uid}/code entry and any joined-class
    /// preferences stay as they are.
    /// </summary>
    public void SignOutTeacher()
    {
        Preferences.Default.Remove(TeacherKey);
        Preferences.Default.Remove(MyClassesKey);
    }

    /// <summary>استعادة قائمة فصول المعلّم من الخادم (بعد إعادة التثبيت).</summary>
    public async Task<bool> RestoreMyClassesAsync()
    {
        var code = TeacherCode;
        // Returning true here means nothing was contradicted, not that anything was restored.
        if (code.Length == 0) return true;            // ليست هوية معلّم — لا شيء للتحقق منه
        var uid = await Fb.UidAsync();
        if (uid == null) return true;                 // موضع الحيازة غير معروف الآن — لا نبالغ

        // The store returns raw JSON text, so the code is compared in serialized form: ABCD is
        // matched against "\"ABCD\"" including the quotes.
        var owner = await Fb.GetJsonAsync($"teachers/{uid}/code");
        if (owner == null) return true;               // خلل في الشبكة — لا نخفي بياناته

        var stale = owner != JsonSerializer.Serialize(code);
        if (stale)
        {
            // الكود المفعّل غيره، فهل تستطيع هذه الحيازة على الأقل؟
            stale = !await Fb.PutJsonAsync($"teachers/{uid}/code", code);
        }
        // Reached only when the stored owner differs and rewriting it also failed; local teacher
        // data is then dropped and false is returned.
        if (stale)
        {
            SignOutTeacher();                          // الحيازة انتقلت إلى هوية أخرى
            return false;
        }

        // On a failed read the cached list is kept unchanged.
        var json = await Fb.GetJsonAsync($"teacher_classes/{code}");
        if (json == null) return true;
        try
        {
            var list = new List<MyClass>();
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                // Each child key is a class code and its value is the class name; a null name
                // falls back to the code, and a non-string value throws into the empty catch,
                // leaving the cached list as it was.
                list = doc.RootElement.EnumerateObject()
                    .Select(p => new MyClass(p.Name, p.Value.GetString() ?? p.Name)).ToList();
            }
            // Replaces the local list entirely, so a class missing from the server index
            // disappears from this device.
            SaveMyClasses(list);
        }
        catch { }
        return true;
    }

    // ═══ فصول المعلّم ═══
    public async Task<(bool ok, string msg, string? code)> CreateClassAsync(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return (false, "اكتب اسم الفصل", null);
        if (!IsTeacher) return (false, "فعّل حساب المعلّم أولاً", null);
        var uid = await Fb.UidAsync();
        if (uid == null) return (false, OfflineMsg, null);

        // Each attempt draws a fresh random code; a code that already has info is skipped, and a
        // failed read aborts at once.
        for (int attempt = 0; attempt < 6; attempt++)     // كود غير مستخدم
        {
            var code = new string(Enumerable.Range(0, 6)
                .Select(_ => Alphabet[Random.Shared.Next(Alphabet.Length)]).ToArray());
            var info = await Fb.GetJsonAsync($"classrooms/{code}/info");
            if (info == null) return (false, OfflineMsg, null);
            if (info != "null") continue;

            // The info node records the teacher code and uid beside the name; createdAt is filled
            // in by the server timestamp.
            var ok = await Fb.PutJsonAsync($"classrooms/{code}/info", new Dictionary<string, object>
            {
                ["name"] = name, ["teacherCode"] = TeacherCode, ["teacherUid"] = uid, ["createdAt"] = ServerTime,
            });
            // A class missing from the teacher's index would be lost on a restore, so it is taken back.
            if (ok && !await Fb.PutJsonAsync($"teacher_classes/{TeacherCode}/{code}", name))
            {
                // The rollback removes the whole classroom node, not only its info.
                await Fb.DeleteAsync($"classrooms/{code}");
                ok = false;
            }
            if (!ok) return (false, "تعذّر إنشاء الفصل. تأكد من تفعيل حساب المعلّم", null);
            // The local list is updated only after both server writes succeed.
            SaveMyClasses(MyClasses.Append(new MyClass(code, name)));
            return (true, $"تم إنشاء الفصل «{name}»", code);
        }
        return (false, "تعذّر توليد كود فريد، أعد المحاولة", null);
    }

    public async Task<bool> DeleteClassAsync(string code)
    {
        if (await Fb.UidAsync() == null) return false;
        // نتحقق من نجاح حذف الفصل نفسه فقط
        if (!await Fb.DeleteAsync($"classrooms/{code}")) return false;
        // Only the classroom deletion decides the result; the index removal's outcome is ignored,
        // and the local list is updated either way.
        await Fb.DeleteAsync($"teacher_classes/{TeacherCode}/{code}");
        SaveMyClasses(MyClasses.Where(c => c.Code != code));
        return true;
    }

    /// <summary>إخراج طالب من الفصل.</summary>
    public async Task<bool> RemoveStudentAsync(string code, string studentUid)
    {
        // Both deletions always run, even if the first fails; the result is true only when both
        // succeed.
        var a = await Fb.DeleteAsync($"classrooms/{code}/progress/{studentUid}");
        var b = await Fb.DeleteAsync($"classrooms/{code}/members/{studentUid}");
        return a && b;
    }

    /// <summary>مفتاح مطابقة الاسم: بلا فراغات زائدة وبلا فرق بين كبير وصغير.</summary>
    static string NameKey(string name) =>
        string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    // ═══ انضمام الطالب ═══
    public enum JoinResult { Joined, Failed, NameTaken }

    /// <returns>نجاح أم لا، والرسالة، وما إن كان التعثّر بسبب تعارض الأسماء (لتقديم خيار المتابعة).</returns>
    public async Task<(JoinResult result, string msg)> JoinClassAsync(string rawCode, string studentName, bool reclaim = false)
    {
        // ok maps to Joined, otherwise taken maps to NameTaken, else Failed; a caller offered
        // NameTaken can call again with reclaim true to take over the record.
        var (ok, msg, taken) = await JoinCoreAsync(rawCode, studentName, reclaim);
        return (ok ? JoinResult.Joined : taken ? JoinResult.NameTaken : JoinResult.Failed, msg);
    }

    async Task<(bool ok, string msg, bool taken)> JoinCoreAsync(string rawCode, string studentName, bool reclaim)
    {
        var code = Clean(rawCode);
        studentName = studentName.Trim();
        // Collapses inner runs of spaces, so "Sara   Ali" is stored as "Sara Ali".
        studentName = string.Join(' ', studentName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (code.Length != 6) return (false, "كود الفصل من 6 حروف وأرقام", false);
        if (studentName.Length < 2) return (false, "اكتب اسمك كما يعرفه المعلّم", false);
        var uid = await Fb.UidAsync();
        if (uid == null) return (false, OfflineMsg, false);

        // Reads the entire classroom, members and progress included, in one request.
        var json = await Fb.GetJsonAsync($"classrooms/{code}");
        if (json == null) return (false, OfflineMsg, false);
        if (json == "null") return (false, "لا يوجد فصل بهذا الكود", false);

        // أسماء الزملاء في الفصل — لو وُجد اسم مطابق فلعلّه هذا الطالب بجهاز آخر
        var twins = new List<string>();           // أعضاء آخرون يحملون الاسم نفسه
        string? oldDone = null;                   // تقدّمه، فنُنقله بدلاً من مسحه
        string? twinName = null;                  // كما في الفصل، لا كما كتبه الطالب
        string className;
        using (var doc = JsonDocument.Parse(json))
        {
            var root = doc.RootElement;
            // A node without info is treated as no classroom at all.
            if (!root.TryGetProperty("info", out var info)) return (false, "لا يوجد فصل بهذا الكود", false);
            className = info.TryGetProperty("name", out var n) ? n.GetString() ?? code : code;

            // Twins are other uids whose stored name matches under NameKey, so "sara  ali" matches
            // "Sara Ali"; the caller's own uid is excluded so rejoining never matches itself.
            if (root.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Object)
                foreach (var m in members.EnumerateObject())
                    if (m.Name != uid
                        && m.Value.TryGetProperty("name", out var mn)
                        && NameKey(mn.GetString() ?? "") == NameKey(studentName))
                    {
                        twins.Add(m.Name);
                        twinName ??= mn.GetString();
                    }

            // Keeps the longest done value among the twins: with "" and "a,b" it picks "a,b".
            // Without a progress node oldDone stays null.
            if (twins.Count > 0 && root.TryGetProperty("progress", out var progress) && progress.ValueKind == JsonValueKind.Object)
                oldDone = twins.Select(t => progress.TryGetProperty(t, out var p) && p.TryGetProperty("done", out var d) ? d.GetString() ?? "" : "")
                               .OrderByDescending(d => d.Length).FirstOrDefault();
        }

        // Without reclaim the join stops here with nothing written, and taken set to true.
        if (twins.Count > 0 && !reclaim)
            return (false, $"يوجد في «{className}» طالب باسم «{studentName}».", true);

        // عودة إلى «شخصيّته الأولى» فيقبل الفصل اسمها الأصليّ، لا ما كتبه الآن
        if (twins.Count > 0 && twinName != null) studentName = twinName;

        // If this write fails nothing local has changed, and any previous class stays joined.
        if (!await Fb.PutJsonAsync($"classrooms/{code}/members/{uid}", new Dictionary<string, object>
        {
            ["name"] = studentName, ["joinedAt"] = ServerTime,
        }))
            return (false, "تعذّر الانضمام للفصل", false);

        // Runs before the new code is saved, so JoinedCode still names the old class and
        // LeaveClassAsync removes the old membership, not the new one.
        if (JoinedCode is { } prev && prev != code) await LeaveClassAsync();   // فصل واحد في كل مرة

        // حذف السجلّات القديمة التي تحمل الاسم نفسه
        foreach (var twin in twins)
        {
            // The results of the twin deletions are ignored.
            await Fb.DeleteAsync($"classrooms/{code}/progress/{twin}");
            await Fb.DeleteAsync($"classrooms/{code}/members/{twin}");
        }
        // تقدّمه السابق لا يُمسح: كان حصيلة تعلّمه، والانضمام لا يجوز أن يلغيها
        if (!string.IsNullOrEmpty(oldDone)) ProgressService.RestoreDone(oldDone);

        // Local preferences are written only after the server accepted the membership.
        Preferences.Default.Set(JoinedCodeKey, code);
        Preferences.Default.Set(JoinedNameKey, className);
        Preferences.Default.Set(StudentNameKey, studentName);

        // Pushes progress at once so the teacher sees the student without waiting for a later
        // sync.
        await SyncProgressAsync();
        return (true, twins.Count > 0 ? $"عدت إلى مكانك في «{className}» مع تقدّمك" : $"انضممت إلى «{className}»", false);
    }

    /// <summary>هل حُذف الفصل نفسه (يُضبط في StillMemberAsync)</summary>
    public bool ClassWasDeleted { get; private set; }

    public async Task LeaveClassAsync()
    {
        // Without a uid the server records stay, but local membership is still cleared;
        // StudentName is kept.
        if (JoinedCode is { } code && await Fb.UidAsync() is { } uid)
        {
            await Fb.DeleteAsync($"classrooms/{code}/progress/{uid}");
            await Fb.DeleteAsync($"classrooms/{code}/members/{uid}");
        }
        Preferences.Default.Remove(JoinedCodeKey);
        Preferences.Default.Remove(JoinedNameKey);
    }

    /// <summary>هل ما زال الفصل المسجّل عليه موجوداً وفيه سجلّه؟ (null: تعذّر الاستعلام)</summary>
    public async Task<bool?> StillMemberAsync()
    {
        var code = JoinedCode;
        if (code == null) return false;
        var uid = await Fb.UidAsync();
        // Null means unknown, and local membership is left untouched.
        if (uid == null) return null;
        var json = await Fb.GetJsonAsync($"classrooms/{code}/members/{uid}");
        if (json == null) return null;                               // تعذّر الاتصال
        if (json != "null") return true;

        // السجلّ مفقود — تمييز الحذف عن الإقصاء لنخبر الطالب بما جرى فعلاً
        ClassWasDeleted = await Fb.GetJsonAsync($"classrooms/{code}/info") == "null";

        // Reached both when the student was removed and when the class was deleted; a failed info
        // read also sets ClassWasDeleted to false, so it reads as a removal.
        Preferences.Default.Remove(JoinedCodeKey);
        Preferences.Default.Remove(JoinedNameKey);
        return false;
    }

    public async Task SyncProgressAsync()
    {
        if (JoinedCode is not { } code) return;
        var uid = await Fb.UidAsync();
        if (uid == null) return;
        // The snapshot is taken at call time, so progress made after this call goes out only with
        // the next sync.
        var s = ProgressService.Snapshot();
        // The write result is ignored; the done list sent here is what JoinCoreAsync later reads
        // back as oldDone when the same name rejoins from another device.
        await Fb.PutJsonAsync($"classrooms/{code}/progress/{uid}", new Dictionary<string, object?>
        {
            ["name"] = StudentName,
            ["points"] = s.Points,
            ["lessons"] = s.Lessons,
            ["guides"] = s.Guides,
            ["chapters"] = s.Chapters,
            ["stories"] = s.Stories,
            ["badges"] = s.Earned.Count,
            ["level"] = s.Level.Name,
            ["done"] = ProgressService.DoneList(),   // الدروس المنجزة تُعبَّأ من أي جهاز
            ["updatedAt"] = ServerTime,
        });
    }

    // ═══ قراءة فصل المعلّم ═══
    public sealed record ClassView(string Code, string Name, IReadOnlyList<ClassStudent> Students);

    public async Task<ClassView?> LoadClassAsync(string code)
    {
        if (await Fb.UidAsync() == null) return null;
        var json = await Fb.GetJsonAsync($"classrooms/{code}");
        // A failed read and a missing classroom both return null, so callers cannot tell them
        // apart.
        if (json == null || json == "null") return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var name = root.TryGetProperty("info", out var info) && info.TryGetProperty("name", out var n) ? n.GetString() ?? code : code;
            var students = new List<ClassStudent>();
            // A default JsonElement has ValueKind Undefined, so with no progress node every later
            // check falls through to zero or an empty string.
            var progress = root.TryGetProperty("progress", out var pr) ? pr : default;
            if (root.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Object)
                foreach (var m in members.EnumerateObject())
                {
                    var memberName = m.Value.TryGetProperty("name", out var mn) ? mn.GetString() ?? "" : "";
                    // joinedAt holds the server timestamp in milliseconds; a missing or
                    // non-numeric value becomes 0.
                    var joinedAt = m.Value.TryGetProperty("joinedAt", out var ja) && ja.ValueKind == JsonValueKind.Number ? ja.GetInt64() : 0;
                    var p = progress.ValueKind == JsonValueKind.Object && progress.TryGetProperty(m.Name, out var pe) ? pe : default;
                    long up = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("updatedAt", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt64() : 0;
                    string lvl = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("level", out var l) ? l.GetString() ?? "" : "";
                    // A member with no progress record still appears, with zero counts and an
                    // empty level.
                    students.Add(new ClassStudent(m.Name, memberName, Num("points"), Num("lessons"), Num("guides"),
                        Num("chapters"), Num("stories"), Num("badges"), lvl, up, joinedAt));

                    // Missing or non-numeric fields give 0; a number that is not an integer, or
                    // does not fit in an int, makes GetInt32 throw, and the outer catch then
                    // returns null for the whole view.
                    int Num(string k) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                }
            // Ranks by points descending, and breaks ties by earliest update with never-synced
            // students last: at 50 points each, updatedAt 100 comes before updatedAt 0.
            return new ClassView(code, name,
                students.OrderByDescending(s => s.Points).ThenBy(s => s.UpdatedAt == 0 ? long.MaxValue : s.UpdatedAt).ToList());
        }
        catch { return null; }
    }

    /// <summary>
    /// Exposes the current uid so callers can compare it with member keys such as ClassStudent
    /// uids.
    /// </summary>
    public async Task<string?> MyUidAsync() => await Fb.UidAsync();
}
