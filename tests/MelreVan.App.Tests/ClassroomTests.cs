using System.Net.Http.Json;
using System.Text.Json;
using ClassroomServer;
using MelreVan.Core.Lessons;
using MelreVan.Services;
using MelreVan.Subscription;
using MelreVan.Views;

namespace MelreVan.App.Tests;

/// <summary>The classroom against the Firebase stand-in (stubs/ClassroomServer), through ClassroomService
/// and the classroom pages, with MELREVAN_FIREBASE_HOST pointing the app at it.</summary>
public class ClassroomTests
{
    const string Offline = "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة";
    static readonly FirebaseStandIn Server = Start();
    static readonly HttpClient Http = new();
    static ClassroomService Cls => ClassroomService.Instance;

    static FirebaseStandIn Start()
    {
        var server = FirebaseStandIn.Start();
        Environment.SetEnvironmentVariable("MELREVAN_FIREBASE_HOST", "127.0.0.1:" + server.Port);
        return server;
    }

    static string Url(string path) => $"http://127.0.0.1:{Server.Port}/{path}";

    /// <summary>Another device: signs in anonymously and writes its nodes, as ClassroomService does.</summary>
    static async Task<string> OtherDeviceAsync(Func<string, IEnumerable<(string path, object value)>> writes)
    {
        var signUp = await Http.PostAsJsonAsync(Url("identitytoolkit.googleapis.com/v1/accounts:signUp?key=k"), new { returnSecureToken = true });
        var uid = (await signUp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("localId").GetString()!;
        foreach (var (path, value) in writes(uid))
            (await Http.PutAsJsonAsync(Url(path + ".json"), value)).EnsureSuccessStatusCode();
        return uid;
    }

    [Fact]
    public async Task Student_joins_by_code_takes_back_their_place_shows_on_the_board_and_leaves()
    {
        var lesson = LessonCatalog.All[^1];
        // The teacher's device made the class; the student's earlier device left a place there.
        await OtherDeviceAsync(t => new[] { ("classrooms/KLM234/info", (object)new { name = "الصف الخامس", teacherUid = t }) });
        await OtherDeviceAsync(old => new[]
        {
            ($"classrooms/KLM234/members/{old}", (object)new { name = "سارة علي", joinedAt = 1 }),
            ($"classrooms/KLM234/progress/{old}", new { name = "سارة علي", done = "l:" + lesson.Id }),
        });

        Assert.Equal(ClassroomService.JoinResult.NameTaken, (await Cls.JoinClassAsync("klm-234", "سارة  علي")).result);
        Assert.Equal(ClassroomService.JoinResult.Joined, (await Cls.JoinClassAsync("klm-234", "سارة  علي", reclaim: true)).result);
        Assert.True(StudioPage.IsDone(lesson));

        // TODO board page
        var me = Assert.Single((await Cls.LoadClassAsync("KLM234"))!.Students);
        Assert.Equal((await Cls.MyUidAsync(), "سارة علي", ProgressService.Snapshot().Points), (me.Uid, me.Name, me.Points));
        Assert.True(me.JoinedAt > 0 && me.UpdatedAt > 0);

        await Cls.LeaveClassAsync();
        Assert.Null(Cls.JoinedCode);
        Assert.Empty((await Cls.LoadClassAsync("KLM234"))!.Students);
    }

    [Fact]
    public async Task Teacher_creates_a_class_sees_its_student_removes_them_and_deletes_the_class()
    {
        // Behind the teacher activation: the device as ActivateTeacherAsync leaves it once the check passed.
        Preferences.Default.Set("class_teacher", "ACT1VE");
        try
        {
            var (ok, _, code) = await Cls.CreateClassAsync("الصف السادس");
            Assert.True(ok);
            Assert.Contains(Cls.MyClasses, c => c.Code == code);
            Assert.Equal(ClassroomService.JoinResult.Joined, (await Cls.JoinClassAsync(code!, "عمر")).result);

            // TODO dashboard page
            var student = Assert.Single((await Cls.LoadClassAsync(code!))!.Students);
            Assert.Equal("عمر", student.Name);

            Assert.True(await Cls.RemoveStudentAsync(code!, student.Uid));
            Assert.False(await Cls.StillMemberAsync());
            Assert.False(Cls.ClassWasDeleted);
            Assert.True(await Cls.DeleteClassAsync(code!));
            Assert.Null(await Cls.LoadClassAsync(code!));
            Assert.Empty(Cls.MyClasses);
        }
        finally { Cls.SignOutTeacher(); }
    }

    [Fact]
    public async Task Teacher_activation_and_a_promo_code_are_refused()
    {
        Assert.Equal((false, Offline), await Cls.ActivateTeacherAsync("TEACH1"));
        Assert.False(Cls.IsTeacher);
        Assert.Equal((false, Offline), await SubscriptionService.Instance.ApplyPromoCodeAsync("PROMO1"));
        Assert.False(SubscriptionService.Instance.Current.IsActive);
    }
}
