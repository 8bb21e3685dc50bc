/*
 * Tests the classroom flows against the local Firebase server TestApp.Firebase. OtherDeviceAsync
 * plays the other devices: it signs up anonymously over the identity REST endpoint, then PUTs JSON
 * to database paths. The app's pages are then driven by taps and typing. Results are checked on
 * screen and through ClassroomService.Instance. Both the auth and the database requests go to the
 * same local port.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelreVan.Core.Lessons;
using MelreVan.Services;
using MelreVan.Views;

namespace MelreVan.App.Tests;

/// <summary>The classroom against the Firebase stand-in (TestApp.Firebase), through the classroom
/// pages and ClassroomService.</summary>
public class ClassroomTests
{
    static readonly HttpClient Http = new();
    static ClassroomService Cls => ClassroomService.Instance;

    /// <summary>
    /// Auth and database paths alike are appended to the one local host and port.
    /// </summary>
    static string Url(string path) => $"http://127.0.0.1:{TestApp.Firebase.Port}/{path}";

    /// <summary>Another device: signs in anonymously and writes its nodes, as ClassroomService does.</summary>
    static async Task OtherDeviceAsync(Func<string, (string path, object value)[]> writes)
    {
        var signUp = await Http.PostAsJsonAsync(Url("identitytoolkit.googleapis.com/v1/accounts:signUp?key=k"), new { returnSecureToken = true });
        // The uid of the new anonymous account is read from localId; it names that device's member
        // and progress nodes.
        var uid = (await signUp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("localId").GetString()!;
        foreach (var (path, value) in writes(uid))
            (await Http.PutAsJsonAsync(Url(path + ".json"), value)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Student_joins_by_code_takes_back_their_place_shows_on_the_board_and_leaves()
    {
        // The old device's progress records this lesson as done, so taking the place back should
        // mark it done here.
        var lesson = LessonCatalog.All[^1];
        // The teacher's device made the class; the student's earlier device left a place in it.
        await OtherDeviceAsync(t => [("classrooms/KLM234/info", new { name = "الصف الخامس", teacherUid = t })]);
        await OtherDeviceAsync(old =>
        [
            ($"classrooms/KLM234/members/{old}", new { name = "سارة علي", joinedAt = 1 }),
            ($"classrooms/KLM234/progress/{old}", new { name = "سارة علي", done = "l:" + lesson.Id }),
        ]);

        await TestApp.Open("class");
        await TestApp.Tap("كود الفصل");
        // The class is stored as KLM234, so the join is expected to accept lower case and a dash.
        await TestApp.Type("klm-234");
        await TestApp.Tap("اسمك");
        // The double space still leads to the "is this you?" match with the stored single-spaced
        // name.
        await TestApp.Type("سارة  علي");
        await TestApp.Tap("انضمام");
        await TestApp.Tap("نعم، هذا أنا");   // "is this you?"
        Assert.Contains("عدت إلى مكانك في «الصف الخامس» مع تقدّمك", await TestApp.Screen());
        Assert.True(StudioPage.IsDone(lesson));

        await TestApp.Tap("ترتيب الفصل");
        var s = ProgressService.Snapshot();
        // The row's expected text is built from the local progress snapshot; ScreenWhen waits for
        // the own-row marker because the ranking loads asynchronously.
        Assert.Contains($"سارة علي (أنت)\n{s.Level.Name} · {s.Earned.Count} جائزة\n{s.Points}", await TestApp.ScreenWhen(screen => screen.Contains("(أنت)")));

        await TestApp.Back();
        await TestApp.Tap("مغادرة الفصل");
        await TestApp.Tap("مغادرة");
        Assert.Contains("غادرت الفصل", await TestApp.Screen());
        // Leaving removes the member node, so the class reloads with no students.
        Assert.Empty((await Cls.LoadClassAsync("KLM234"))!.Students);
    }

    [Fact]
    public async Task Teacher_creates_a_class_sees_its_student_removes_them_and_deletes_the_class()
    {
        // Behind the teacher activation: the device as ActivateTeacherAsync leaves it once the check passed.
        Preferences.Default.Set("class_teacher", "ACT1VE");
        try
        {
            await TestApp.Open("class");
            await TestApp.Tap("اسم الفصل الجديد");
            await TestApp.Type("الصف السادس");
            await TestApp.Tap("إنشاء فصل");
            // Single asserts that creating made exactly one class.
            var code = Assert.Single(Cls.MyClasses).Code;
            Assert.Contains($"كوده {code}", await TestApp.Screen());

            await OtherDeviceAsync(uid =>
            [
                ($"classrooms/{code}/members/{uid}", new { name = "عمر", joinedAt = new Dictionary<string, string> { [".sv"] = "timestamp" } }),
                ($"classrooms/{code}/progress/{uid}", new { name = "عمر", points = 30, lessons = 3, level = "بنّاء", updatedAt = new Dictionary<string, string> { [".sv"] = "timestamp" } }),
            ]);
            (ClassDashboardPage.Code, ClassDashboardPage.ClassName) = (code, "الصف السادس");   // as the class row's button does
            await TestApp.Open("classdash");
            Assert.Contains("عمر\nبنّاء · 0 جائزة · نشِط الآن\n30", await TestApp.ScreenWhen(screen => screen.Contains("عمر")));

            await TestApp.Tap("إخراج من الفصل");
            await TestApp.Tap("إخراج");
            Assert.Contains("لا يوجد طلاب بعد", await TestApp.ScreenWhen(screen => screen.Contains("لا يوجد طلاب بعد")));
            await TestApp.Tap("حذف الفصل");
            await TestApp.Tap("حذف نهائي");
            // A deleted class loads as null and leaves the teacher's class list empty.
            Assert.Null(await Cls.LoadClassAsync(code));
            Assert.Empty(Cls.MyClasses);
        }
        finally { Cls.SignOutTeacher(); }
    }

    [Fact]
    public async Task Teacher_activation_is_refused()
    {
        await TestApp.Open("class");
        await TestApp.Tap("كود المعلّم");
        await TestApp.Type("TEACH1");
        await TestApp.Tap("تفعيل حساب المعلّم");
        Assert.Contains("تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة", await TestApp.Screen());
        // The refused activation ends on the connection-error message and leaves IsTeacher false.
        Assert.False(Cls.IsTeacher);
    }
}
