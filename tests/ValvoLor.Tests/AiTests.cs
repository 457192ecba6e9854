/*
 * Checks the AI analysis client: the quota read by UsageAsync, a run that starts a job and polls
 * it until the answer is read, parsing of the JSON answer, and the failure codes. The polling
 * interval and the give-up time are static settings, so each test that shortens them puts back the
 * usual three seconds and six minutes in a finally block.
 */
using System.Text.Json;
using ValvoLor;
using Xunit;

namespace ValvoLor.Tests;

// Задача 35: ИИ-анализ — квота, запуск с опросом задачи, разбор ответа, ошибки (AiClient, AiText).
public class AiTests
{
    [Fact]
    public async Task AnalysisChecksTheQuotaThenStartsAndPollsUntilTheAnswerIsRead()
    {
        Stub.SignIn();
        var usage = await AiClient.UsageAsync();
        Assert.True(usage.Ready && usage.Left > 0);
        var project = CollabTests.Script();
        var text = AiText.Script(project, out var ids);
        AiClient.PollEvery = TimeSpan.FromMilliseconds(20);
        try
        {
            var left = -1;
            // The callback receives the quota left once the run has started, which must be one
            // less than before; every scene number in the findings stays within the scenes AiText
            // listed.
            var result = await AiClient.RunAsync(AiKind.Script, text, "ru", project.Title, l => left = l);
            Assert.Equal(usage.Left - 1, left);
            Assert.NotEmpty(result.Summary);
            Assert.All(result.Findings.SelectMany(f => f.Scenes), n => Assert.InRange(n, 1, ids.Count));
        }
        finally { AiClient.PollEvery = TimeSpan.FromSeconds(3); }
    }

    [Fact]
    public void TheAnswerKeepsTitledFindingsMostUrgentFirstAndAnEmptyAnswerIsRefused()
    {
        var json = JsonDocument.Parse("""
            {"summary":" Итог ","findings":[
              {"title":"Мелочь","priority":"low","scenes":[2,2,0,-1]},
              {"title":"","priority":"high"},
              {"title":"Главное","priority":"high","scenes":[1]},
              {"title":"Среднее","priority":"medium"}]}
            """).RootElement;
        // Parse trims the summary, drops the finding with an empty title and orders the rest high,
        // medium, low; scene numbers lose duplicates and values below 1, so [2,2,0,-1] becomes
        // [2].
        var result = AiClient.Parse(AiKind.Script, json);
        Assert.Equal("Итог", result.Summary);
        Assert.Equal(["Главное", "Среднее", "Мелочь"], result.Findings.Select(f => f.Title));
        Assert.Equal([2], result.Findings[2].Scenes);

        Assert.Equal("bad_answer", Assert.Throws<AiException>(() => AiClient.Parse(AiKind.Pitch, json)).Code);   // питч без логлайна
        Assert.Equal("bad_answer", Assert.Throws<AiException>(() => AiClient.Parse(AiKind.Script, JsonDocument.Parse("{}").RootElement)).Code);
    }

    [Fact]
    public async Task AnalysisFailuresCarryTheCodesTheWindowActsOn()
    {
        Stub.SignIn();
        Stub.Post("test/ai", new { proRequired = true });
        try { Assert.Equal("pro_required", (await Assert.ThrowsAsync<AiException>(() => AiClient.RunAsync(AiKind.Scene, "Текст", "ru", "", _ => { }))).Code); }
        finally { Stub.Post("test/ai", new { proRequired = false }); }

        // A zero give-up time makes the run stop waiting at once, which surfaces as code timeout.
        AiClient.GiveUpAfter = TimeSpan.Zero;
        try { Assert.Equal("timeout", (await Assert.ThrowsAsync<AiException>(() => AiClient.RunAsync(AiKind.Scene, "Текст", "ru", "", _ => { }))).Code); }
        finally { AiClient.GiveUpAfter = TimeSpan.FromMinutes(6); }
    }
}
