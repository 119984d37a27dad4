/*
 * Builds a compact plain-text context block from a job posting, a target role and a resume, and
 * keeps it within a character budget. Summarize drives the work. It first collects the known
 * technology names found anywhere in the posting or resume, then passes that list to the line
 * scoring for both texts, so a tool named in either document raises the score of matching lines in
 * both. Posting lines go through a boilerplate filter before scoring, and if none score high
 * enough the filtered lines are used unscored. Sections are appended in a fixed order with a
 * length check per line, and the whole string is then cut to the budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ScreenAssist.Services;

/// <summary>
/// Extracts highly technical, recruiter-critical signals and core architectural keywords
/// from candidate resumes and job descriptions. Strips away corporate boilerplate, legal badges,
/// and administrative perks to isolate the pure technical substance.
/// </summary>
public static class JobContextSummarizer
{
    /// <summary>
    /// Matched without regard to case, so a posting that writes "golang" or "KAFKA" still hits. A
    /// multi-word entry such as "SQL Server" matches only when the text uses that single space.
    /// </summary>
    private static readonly HashSet<string> KnownTechTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        // Languages
        "C#", ".NET", "Java", "Python", "Go", "Golang", "Rust", "C++", "C", "TypeScript", "JavaScript",
        "Kotlin", "Swift", "Scala", "Ruby", "PHP", "SQL", "Elixir",
        // Web & Frameworks
        "ASP.NET", "ASP.NET Core", "Spring", "Spring Boot", "Node.js", "Node", "React", "React.js",
        "Angular", "Vue", "Vue.js", "Next.js", "Django", "FastAPI", "Flask", "Express", "NestJS",
        "WPF", "WinUI", "MAUI", "Blazor", "gRPC", "GraphQL", "REST", "RESTful",
        // Databases & Storage
        "PostgreSQL", "Postgres", "MySQL", "SQL Server", "Oracle", "MongoDB", "Redis", "Cassandra",
        "DynamoDB", "Elasticsearch", "OpenSearch", "SQLite", "Snowflake", "BigQuery",
        // Messaging & Queues
        "Kafka", "RabbitMQ", "SQS", "SNS", "EventHub", "ActiveMQ", "NATS", "Celery",
        // Cloud & DevOps & Infrastructure
        "AWS", "Azure", "GCP", "Google Cloud", "Docker", "Kubernetes", "K8s", "Terraform", "Linux",
        "CI/CD", "GitHub Actions", "GitLab CI", "Helm", "ArgoCD", "Prometheus", "Grafana",
        // Architectural Patterns
        "Microservices", "Distributed Systems", "Event-Driven", "CQRS", "Domain-Driven Design", "DDD",
        "Clean Architecture", "High Throughput", "Low Latency", "Concurrency", "Multithreading", "System Design",
        "Scalability", "Data Pipelines", "Machine Learning", "ML", "PyTorch", "TensorFlow"
    };

    // Patterns for administrative, legal, and perk boilerplate that should be discarded
    private static readonly string[] DiscardLinePatterns = new[]
    {
        "equal opportunity", "eeo employer", "affirmative action", "race, color", "sexual orientation",
        "gender identity", "disability", "veteran status", "accommodations for applicants", "eeo is the law",
        "401(k)", "health insurance", "dental and vision", "dental, and vision", "paid time off",
        "unlimited pto", "commuter benefits", "wellness stipend", "flexible spending", "hsa/fsa",
        "life insurance", "maternity leave", "paternity leave", "must be able to lift",
        "prolonged periods of sitting", "authorized to work", "visa sponsorship", "background check",
        "drug test", "submit your resume", "click here to apply", "how to apply", "salary range",
        "compensation package", "base salary", "benefits include", "perks include"
    };

    // Patterns for conversational intro/outro and decorative resume filler to discard
    private static readonly string[] ResumeDiscardPatterns = new[]
    {
        "curriculum vitae", "references available", "objective:", "phone:", "email:", "linkedin.com",
        "github.com", "hobbies:", "date of birth", "marital status", "permanent address", "declaration:",
        "hereby declare", "references upon request"
    };

    /// <summary>
    /// Summarizes raw job description text and candidate resume into a focused, prompt-safe
    /// string containing deep technical keywords, architectural requirements, and active experience.
    /// </summary>
    public static string? Summarize(string? rawText, string? targetRole, string? resumeText = null, int maxChars = 2500)
    {
        // Returns null only when all three inputs are blank. Otherwise the result can still be an
        // empty string, for example when there is no role and no resume, every posting line is
        // under ten characters and no known technology is named.
        var hasJd = !string.IsNullOrWhiteSpace(rawText);
        var hasRole = !string.IsNullOrWhiteSpace(targetRole);
        var hasResume = !string.IsNullOrWhiteSpace(resumeText);

        if (!hasJd && !hasRole && !hasResume) return null;

        var roleTrimmed = (targetRole ?? string.Empty).Trim();
        var jdTrimmed = (rawText ?? string.Empty).Trim();
        var resumeTrimmed = (resumeText ?? string.Empty).Trim();

        // 1. Extract technical stack tokens found in either JD or resume
        var detectedTech = ExtractDetectedTech(jdTrimmed + " " + resumeTrimmed);

        // 2. Extract and score technical lines from Job Description
        var jdLines = FilterBoilerplateLines(jdTrimmed);
        // The tech list passed in was detected over the posting and resume joined by a space, so a
        // tool listed only in the resume still earns posting lines the tech bonus.
        var keyJdTech = ExtractKeyTechnicalBullets(jdLines, detectedTech);

        // 3. Extract quantifiable/high-impact experience lines from Resume
        var resumeBullets = hasResume ? ExtractResumeHighlights(resumeTrimmed, detectedTech) : new List<string>();

        // Sections always appear in the same order: role, tech stack, posting requirements or the
        // unscored fallback, then resume highlights. Each section after the first is preceded by a
        // blank line.
        var sb = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(roleTrimmed))
        {
            sb.AppendLine($"TARGET ROLE: {roleTrimmed}");
        }

        if (detectedTech.Count > 0)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine($"CORE TECH STACK: {string.Join(", ", detectedTech)}");
        }

        if (keyJdTech.Count > 0)
        {
            if (sb.Length > 0) sb.AppendLine();
            // Brand the header to force LLM focus
            sb.AppendLine("KEY TECHNICAL REQUIREMENTS & ARCHITECTURE:");
            foreach (var line in keyJdTech)
            {
                // With a resume present, the posting section stops at maxChars - 800, keeping
                // about 800 characters for resume bullets. With the default 2500, a bullet is
                // refused once the builder would pass 1700. The + 4 allows for the bullet prefix
                // and line break. The loop breaks instead of skipping, so one long line ends the
                // section even if shorter lines follow.
                if (sb.Length + line.Length + 4 > (hasResume ? maxChars - 800 : maxChars)) break;
                sb.AppendLine($"• {line}");
            }
        }
        else if (jdLines.Count > 0)
        {
            // Fallback if scoring yielded nothing: take top filtered lines from JD
            if (sb.Length > 0) sb.AppendLine();
            // Fallback lines keep their original order and wording, with no bullet added, under
            // the same budget as the scored bullets.
            sb.AppendLine("KEY CONTEXT & REQUIREMENTS:");
            foreach (var line in jdLines)
            {
                if (sb.Length + line.Length + 4 > (hasResume ? maxChars - 800 : maxChars)) break;
                sb.AppendLine(line);
            }
        }

        if (resumeBullets.Count > 0)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine("CANDIDATE BACKGROUND & RESUME EXPERIENCE:");
            foreach (var b in resumeBullets)
            {
                // Resume bullets are checked against the full maxChars, so they can also use
                // whatever the posting section left unspent.
                if (sb.Length + b.Length + 4 > maxChars) break;
                sb.AppendLine($"• {b}");
            }
        }

        var result = sb.ToString().Trim();
        // The per-line checks count only the line being added and ignore headers, so a final hard
        // cut is still needed. The ellipsis is appended after the cut, so the result can be one
        // character longer than maxChars.
        if (result.Length > maxChars)
        {
            result = result[..maxChars].TrimEnd() + "…";
        }

        return result;
    }

    private static bool ContainsHeavyBoilerplate(string text)
    {
        return text.Contains("equal opportunity", StringComparison.OrdinalIgnoreCase)
            || text.Contains("401(k)", StringComparison.OrdinalIgnoreCase)
            || text.Contains("benefits include", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns each known token that occurs as a whole term, spelled as in the set rather than as
    /// in the text, with each token at most once.
    /// </summary>
    private static List<string> ExtractDetectedTech(string text)
    {
        var detected = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var token in KnownTechTokens)
        {
            if (NamesTech(text, token))
            {
                if (seen.Add(token))
                {
                    detected.Add(token);
                }
            }
        }
        return detected;
    }

    /// <summary>
    /// A token counts only when the start of the text, whitespace, a comma, semicolon, slash,
    /// parenthesis or bracket comes before it, and one of those, a period, ? or !, or the end of
    /// the text comes after it. In "C#, ASP.NET" the token "C" is not found because # follows it,
    /// and ".NET" is not found because P precedes it.
    /// </summary>
    private static bool NamesTech(string text, string token) => TechPatterns[token].IsMatch(text);

    /// <summary>
    /// One pattern per known token, built once, because every posting and resume line is tested
    /// against each detected token.
    /// </summary>
    private static readonly Dictionary<string, Regex> TechPatterns = KnownTechTokens.ToDictionary(
        token => token,
        token => new Regex(@"(?i)(?<=^|[\s,;/()\[\]])" + Regex.Escape(token) + @"(?=[\s,;/()\[\].?!]|$)"),
        StringComparer.OrdinalIgnoreCase);

    private static List<string> FilterBoilerplateLines(string text)
    {
        // Splitting on both CR and LF with empty entries removed means a CRLF pair never produces
        // an empty line, and blank lines disappear.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var filtered = new List<string>();

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Lines under ten characters are dropped as too short to carry content. A longer line
            // is dropped whole if its lower-case form contains any discard phrase, even when it
            // also names technology.
            if (line.Length < 10) continue;

            var lower = line.ToLowerInvariant();
            var isBoilerplate = false;

            foreach (var pattern in DiscardLinePatterns)
            {
                if (lower.Contains(pattern))
                {
                    isBoilerplate = true;
                    break;
                }
            }

            if (!isBoilerplate)
            {
                filtered.Add(line);
            }
        }
        return filtered;
    }

    private static List<string> ExtractKeyTechnicalBullets(List<string> lines, List<string> techStack)
    {
        var highScoring = new List<string>();
        var seenTech = new HashSet<string>(techStack, StringComparer.OrdinalIgnoreCase);

        var highImpactKeywords = new[]
        {
            "design", "architect", "scale", "build", "develop", "implement", "optimize", "lead",
            "maintain", "experience with", "proficiency", "strong understanding", "microservices",
            "distributed", "database", "api", "cloud", "production", "infrastructure",
            "backend", "frontend", "full stack", "concurrency"
        };

        foreach (var line in lines)
        {
            // Leading spaces, bullets, dashes, asterisks, digits, periods and closing parentheses
            // are removed, so "2) Design APIs" becomes "Design APIs". The 20–280 length window
            // then applies to the stripped text.
            var clean = Regex.Replace(line, @"^[\s•\-\*\d\.\)]+", "").Trim();
            if (clean.Length < 20 || clean.Length > 280) continue;

            var lower = clean.ToLowerInvariant();
            int score = 0;

            // Each keyword found by plain substring match adds 1, and each detected tech name
            // that the line names as a whole term, by NamesTech's rule, adds 2, so "C" or "Go"
            // does not count inside other words. "Design and build APIs on Kafka" scores 3 for
            // design, build and api, plus 2 for Kafka if it was detected, giving 5. With a
            // threshold of 2, one tech name or two keywords are enough.
            foreach (var kw in highImpactKeywords)
            {
                if (lower.Contains(kw)) score++;
            }

            foreach (var tech in seenTech)
            {
                if (NamesTech(clean, tech)) score += 2;
            }

            if (score >= 2)
            {
                clean = clean.TrimEnd('.', ';', ',');
                // Trailing periods, semicolons and commas are trimmed before the case-insensitive
                // duplicate check, so "Own the API." and "own the api" keep only the first.
                if (!highScoring.Contains(clean, StringComparer.OrdinalIgnoreCase))
                {
                    highScoring.Add(clean);
                }
            }

            // The cap is checked after every line, so scanning stops as soon as the eighth
            // distinct line is kept.
            if (highScoring.Count >= 8) break;
        }

        return highScoring;
    }

    private static List<string> ExtractResumeHighlights(string resumeText, List<string> techStack)
    {
        var highlights = new List<string>();
        var lines = resumeText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        var impactKeywords = new[]
        {
            "architected", "built", "designed", "developed", "engineered", "implemented", "scaled",
            "led", "spearheaded", "migrated", "reduced", "increased", "optimized", "managed",
            "deployed", "automated", "created", "delivered", "mentored", "revamped"
        };

        foreach (var raw in lines)
        {
            var clean = raw.Trim();
            if (clean.Length < 20 || clean.Length > 280) continue;

            // Skip contact details
            if (clean.Contains("@") && clean.Contains(".")) continue;
            // Skips lines with a phone-like digit run: an optional country code, three digits with
            // optional parentheses, three more, then four, with an optional dash, dot or space
            // between groups, as in "+1 555.123.4567" or "(555) 123-4567".
            if (Regex.IsMatch(clean, @"(?:\+?\d{1,3}[-.\s]?)?\(?\d{3}\)?[-.\s]?\d{3}[-.\s]?\d{4}")) continue;

            // The discard phrases and the scoring below both test the unstripped line in lower
            // case, while the text that is kept is the stripped form.
            var lower = clean.ToLowerInvariant();
            bool isDiscard = false;
            foreach (var pattern in ResumeDiscardPatterns)
            {
                if (lower.Contains(pattern)) { isDiscard = true; break; }
            }
            if (isDiscard) continue;

            var stripped = Regex.Replace(clean, @"^[\s•\-\*\d\.\)]+", "").Trim();
            if (stripped.Length < 20) continue;

            int score = 0;

            // Each action verb adds 2, so one verb alone reaches the threshold of 2. Any metric
            // marker adds 2, once only, and each tech name named as a whole term adds 1. "Reduced
            // latency by 40% using Redis" scores 2 + 2 + 1 = 5 when Redis was detected.
            foreach (var kw in impactKeywords)
            {
                if (lower.Contains(kw)) score += 2;
            }

            if (lower.Contains("%") || lower.Contains("$") || 
                Regex.IsMatch(lower, @"\d\s?ms\b") || lower.Contains("latency") || 
                lower.Contains("users") || lower.Contains("throughput"))
            {
                score += 2;
            }

            foreach (var tech in techStack)
            {
                if (NamesTech(clean, tech)) score += 1;
            }

            if (score >= 2)
            {
                stripped = stripped.TrimEnd('.', ';', ',');
                if (!highlights.Contains(stripped, StringComparer.OrdinalIgnoreCase))
                {
                    highlights.Add(stripped);
                }
            }

            // The cap is checked after every line, so at most eight highlights are returned.
            if (highlights.Count >= 8) break;
        }

        // If nothing scored, the first five lines with at least 25 characters after stripping and
        // no @ are taken unscored. This pass applies neither the 280-character limit nor the phone
        // and phrase filters.
        if (highlights.Count == 0)
        {
            foreach (var raw in lines)
            {
                var clean = raw.Trim();
                var stripped = Regex.Replace(clean, @"^[\s•\-\*\d\.\)]+", "").Trim();
                if (stripped.Length >= 25 && !stripped.Contains("@"))
                {
                    highlights.Add(stripped.TrimEnd('.', ';', ','));
                    if (highlights.Count >= 5) break;
                }
            }
        }

        return highlights;
    }
}
