using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Telvizo.Infrastructure.Data;

/// <summary>
/// Handles database schema migrations on startup.
/// </summary>
public class DbMigrator
{
    /// <summary>
    /// Used to open a fresh connection on each EnsureSchemaUpToDateAsync call; the class holds no
    /// open connection between calls.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<DbMigrator> _logger;

    /// <summary>
    /// Only stores its arguments; the database is not touched until EnsureSchemaUpToDateAsync runs.
    /// </summary>
    public DbMigrator(string connectionString, ILogger<DbMigrator> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Check and apply any pending schema migrations.
    /// </summary>
    public async Task EnsureSchemaUpToDateAsync()
    {
        // This one connection is shared by every step below and disposed when the method ends,
        // including when a step throws.
        await using var connection = new SqliteConnection(_connectionString);
        // The helpers build commands on this connection and do not open it themselves, so it must
        // be open before the first step.
        await connection.OpenAsync();

        // Check if Personas table exists
        await EnsurePersonasTableAsync(connection);

        // Check if Conversations has PersonaId column
        await EnsureConversationPersonaIdAsync(connection);

        // Check if LocalModels has PromptFormat column
        await EnsureLocalModelPromptFormatAsync(connection);

        // Check if LocalModels has ContextSize column
        await EnsureLocalModelContextSizeAsync(connection);

        // Check if Tags and ConversationTags tables exist
        await EnsureTagsTablesAsync(connection);

        // Check if Conversations has IsArchived column
        await EnsureConversationIsArchivedAsync(connection);

        // Check if LocalModels has ModelPurpose column
        await EnsureLocalModelPurposeAsync(connection);

        // Check if Conversations has ConversationType column
        await EnsureConversationTypeAsync(connection);

        // Check if Conversations has WorkingDirectory column
        await EnsureConversationWorkingDirectoryAsync(connection);

        // Check if Messages has tool fields
        await EnsureMessageToolFieldsAsync(connection);

        // Check if LocalModels has diffusion component fields
        await EnsureLocalModelDiffusionComponentsAsync(connection);

        // Check if Messages has ModelName column
        await EnsureMessageModelNameAsync(connection);

        // Check if LocalModels has MaxContextSize column
        await EnsureLocalModelMaxContextSizeAsync(connection);

        // Check if LocalModels has engine-plugin columns
        await EnsureLocalModelEngineKindAsync(connection);
        // EngineKind and EngineConfigJson are checked separately, so a database that has one but
        // not the other gets only the missing column.
        await EnsureLocalModelEngineConfigJsonAsync(connection);

        // Logged on every successful run, whether or not any step changed the schema.
        _logger.LogInformation("Database schema migration completed");
    }

    /// <summary>
    /// Seeding sits inside the branch that creates the table, so built-in personas are inserted
    /// only on the run that creates Personas; if the table already exists, nothing is reseeded,
    /// even when it holds no rows.
    /// </summary>
    private async Task EnsurePersonasTableAsync(SqliteConnection connection)
    {
        if (!await TableExistsAsync(connection, "Personas"))
        {
            _logger.LogInformation("Creating Personas table");

            // COLLATE NOCASE makes equality and ordering on Name ignore ASCII case, so "coder" and
            // "Coder" compare equal in queries. IF NOT EXISTS keeps the statement harmless if the
            // table appears between the check and this call.
            var createSql = @"CREATE TABLE IF NOT EXISTS Personas (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    SystemPrompt TEXT NOT NULL DEFAULT '',
    Description TEXT,
    Icon TEXT NOT NULL DEFAULT '🤖',
    IsBuiltIn INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL DEFAULT '0001-01-01T00:00:00'
);";

            await using var cmd = new SqliteCommand(createSql, connection);
            await cmd.ExecuteNonQueryAsync();

            // Seed built-in personas
            await SeedBuiltInPersonasAsync(connection);
        }
    }

    private async Task EnsureConversationPersonaIdAsync(SqliteConnection connection)
    {
        // The column is added as nullable with no default, so every conversation that already
        // exists reads PersonaId as NULL.
        if (!await ColumnExistsAsync(connection, "Conversations", "PersonaId"))
        {
            _logger.LogInformation("Adding PersonaId column to Conversations");

            var alterSql = "ALTER TABLE Conversations ADD COLUMN PersonaId TEXT;";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Inserts one row per tuple, each with a new GUID string as Id, IsBuiltIn fixed to 1 in the
    /// SQL, and a UTC timestamp.
    /// </summary>
    private async Task SeedBuiltInPersonasAsync(SqliteConnection connection)
    {
        var personas = new[]
        {
            ("Default", "You are a helpful, harmless, and honest AI assistant.", "General-purpose assistant", "🤖"),
            ("Coder", "You are an expert software engineer. Write clean, efficient code with clear explanations. Follow best practices and suggest improvements when appropriate.", "Programming & debugging help", "💻"),
            ("Writer", "You are a skilled creative writer and editor. Help with writing, editing, and improving text. Focus on clarity, style, and engaging prose.", "Creative writing & editing", "✍\uFE0F"),
            ("Tutor", "You are a patient and knowledgeable tutor. Explain concepts clearly, use examples, and check understanding. Adapt your explanations to the learner's level.", "Learning & explanations", "📚")
        };

        // The tuple is deconstructed in the order name, prompt, description, icon, and each part
        // is bound to the parameter of the same meaning below.
        foreach (var (name, prompt, desc, icon) in personas)
        {
            var insertSql = @"INSERT INTO Personas (Id, Name, SystemPrompt, Description, Icon, IsBuiltIn, CreatedAt)
VALUES (@Id, @Name, @SystemPrompt, @Description, @Icon, 1, @CreatedAt);";

            await using var cmd = new SqliteCommand(insertSql, connection);
            cmd.Parameters.AddWithValue("@Id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("@Name", name);
            cmd.Parameters.AddWithValue("@SystemPrompt", prompt);
            cmd.Parameters.AddWithValue("@Description", desc);
            cmd.Parameters.AddWithValue("@Icon", icon);
            // The "o" round-trip format on a UTC DateTime yields ISO 8601 text ending in Z, which
            // matches the text type of CreatedAt.
            cmd.Parameters.AddWithValue("@CreatedAt", DateTime.UtcNow.ToString("o"));
            await cmd.ExecuteNonQueryAsync();
        }

        // The count in the message is a literal and matches the four tuples in the array above.
        _logger.LogInformation("Seeded 4 built-in personas");
    }

    private async Task EnsureLocalModelPromptFormatAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "PromptFormat"))
        {
            _logger.LogInformation("Adding PromptFormat column to LocalModels");

            // Nullable with no default, so existing models read NULL for PromptFormat.
            var alterSql = "ALTER TABLE LocalModels ADD COLUMN PromptFormat TEXT;";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureLocalModelContextSizeAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "ContextSize"))
        {
            _logger.LogInformation("Adding ContextSize column to LocalModels");

            // Nullable INTEGER, so existing models have no stored context size until one is
            // written.
            var alterSql = "ALTER TABLE LocalModels ADD COLUMN ContextSize INTEGER;";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Only Tags is probed. Both tables are created together when Tags is missing, so a database
    /// that already has Tags does not get ConversationTags from this method.
    /// </summary>
    private async Task EnsureTagsTablesAsync(SqliteConnection connection)
    {
        if (!await TableExistsAsync(connection, "Tags"))
        {
            _logger.LogInformation("Creating Tags and ConversationTags tables");

            var createTagsSql = @"CREATE TABLE IF NOT EXISTS Tags (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    Color TEXT NOT NULL DEFAULT '#3B82F6'
);";

            await using var tagsCmd = new SqliteCommand(createTagsSql, connection);
            await tagsCmd.ExecuteNonQueryAsync();

            // The composite primary key stops the same tag from being linked to a conversation
            // twice. The cascades remove link rows when either the conversation or the tag is
            // deleted, but SQLite applies them only while foreign key enforcement is on for the
            // connection.
            var createJoinSql = @"CREATE TABLE IF NOT EXISTS ConversationTags (
    ConversationId TEXT NOT NULL,
    TagId TEXT NOT NULL,
    PRIMARY KEY (ConversationId, TagId),
    FOREIGN KEY (ConversationId) REFERENCES Conversations(Id) ON DELETE CASCADE,
    FOREIGN KEY (TagId) REFERENCES Tags(Id) ON DELETE CASCADE
);";

            await using var joinCmd = new SqliteCommand(createJoinSql, connection);
            await joinCmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureConversationIsArchivedAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "Conversations", "IsArchived"))
        {
            _logger.LogInformation("Adding IsArchived column to Conversations");

            // SQLite requires a default when adding a NOT NULL column, so every existing
            // conversation reads IsArchived as 0.
            var alterSql = "ALTER TABLE Conversations ADD COLUMN IsArchived INTEGER NOT NULL DEFAULT 0;";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureLocalModelPurposeAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "ModelPurpose"))
        {
            _logger.LogInformation("Adding ModelPurpose column to LocalModels");
            // Existing models read ModelPurpose as 'Chat'. Because the column is not NOT NULL, a
            // later write can still store NULL.
            var alterSql = "ALTER TABLE LocalModels ADD COLUMN ModelPurpose TEXT DEFAULT 'Chat';";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureConversationTypeAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "Conversations", "ConversationType"))
        {
            _logger.LogInformation("Adding ConversationType column to Conversations");
            // Existing conversations read ConversationType as 'Chat', the same default that
            // ModelPurpose uses above.
            var alterSql = "ALTER TABLE Conversations ADD COLUMN ConversationType TEXT DEFAULT 'Chat';";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureConversationWorkingDirectoryAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "Conversations", "WorkingDirectory"))
        {
            _logger.LogInformation("Adding WorkingDirectory column to Conversations");
            var alterSql = "ALTER TABLE Conversations ADD COLUMN WorkingDirectory TEXT;";
            await using var cmd = new SqliteCommand(alterSql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureMessageToolFieldsAsync(SqliteConnection connection)
    {
        // ToolName alone stands for all five tool columns, which are added together when it is
        // missing.
        if (!await ColumnExistsAsync(connection, "Messages", "ToolName"))
        {
            _logger.LogInformation("Adding tool fields to Messages");
            var sqlStatements = new[]
            {
                "ALTER TABLE Messages ADD COLUMN ToolName TEXT;",
                "ALTER TABLE Messages ADD COLUMN ToolCallId TEXT;",
                "ALTER TABLE Messages ADD COLUMN ToolArguments TEXT;",
                "ALTER TABLE Messages ADD COLUMN IsToolCall INTEGER DEFAULT 0;",
                "ALTER TABLE Messages ADD COLUMN IsToolResult INTEGER DEFAULT 0;"
            };
            // Each ALTER runs as its own command, in array order, because SQLite's ALTER TABLE
            // adds one column per statement.
            foreach (var sql in sqlStatements)
            {
                await using var cmd = new SqliteCommand(sql, connection);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    private async Task EnsureLocalModelDiffusionComponentsAsync(SqliteConnection connection)
    {
        // ClipLPath stands for the four path columns; when it is missing, all four are added in
        // the listed order.
        if (!await ColumnExistsAsync(connection, "LocalModels", "ClipLPath"))
        {
            _logger.LogInformation("Adding diffusion component path columns to LocalModels");
            var alterSql = new[]
            {
                "ALTER TABLE LocalModels ADD COLUMN ClipLPath TEXT;",
                "ALTER TABLE LocalModels ADD COLUMN ClipGPath TEXT;",
                "ALTER TABLE LocalModels ADD COLUMN T5xxlPath TEXT;",
                "ALTER TABLE LocalModels ADD COLUMN VaePath TEXT;"
            };
            foreach (var sql in alterSql)
            {
                await using var cmd = new SqliteCommand(sql, connection);
                await cmd.ExecuteNonQueryAsync();
            }
        }
    }

    private async Task EnsureMessageModelNameAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "Messages", "ModelName"))
        {
            _logger.LogInformation("Adding ModelName column to Messages");
            // Nullable with no default, so messages saved before this column existed read
            // ModelName as NULL.
            var sql = "ALTER TABLE Messages ADD COLUMN ModelName TEXT;";
            await using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureLocalModelMaxContextSizeAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "MaxContextSize"))
        {
            _logger.LogInformation("Adding MaxContextSize column to LocalModels");
            // Kept separate from ContextSize; existing models read NULL here until a value is
            // stored.
            var sql = "ALTER TABLE LocalModels ADD COLUMN MaxContextSize INTEGER;";
            await using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureLocalModelEngineKindAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "EngineKind"))
        {
            _logger.LogInformation("Adding EngineKind column to LocalModels");
            // Nullable TEXT, so existing models read EngineKind as NULL after the column is added.
            var sql = "ALTER TABLE LocalModels ADD COLUMN EngineKind TEXT;";
            await using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    private async Task EnsureLocalModelEngineConfigJsonAsync(SqliteConnection connection)
    {
        if (!await ColumnExistsAsync(connection, "LocalModels", "EngineConfigJson"))
        {
            _logger.LogInformation("Adding EngineConfigJson column to LocalModels");
            // Nullable TEXT; the column only stores text, and nothing here checks that it holds
            // valid JSON.
            var sql = "ALTER TABLE LocalModels ADD COLUMN EngineConfigJson TEXT;";
            await using var cmd = new SqliteCommand(sql, connection);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Counts the sqlite_master rows whose type is 'table' and whose name equals the bound value.
    /// Because name is compared with = and no COLLATE, "tags" does not match a table named "Tags".
    /// Views and indexes are not counted.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName)
    {
        const string sql = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name;";
        await using var cmd = new SqliteCommand(sql, connection);
        cmd.Parameters.AddWithValue("@name", tableName);

        var result = await cmd.ExecuteScalarAsync();
        // COUNT(*) comes back as a boxed integer, so Convert.ToInt64 unboxes it. One matching
        // table gives 1, which returns true.
        return Convert.ToInt64(result) > 0;
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection connection, string tableName, string columnName)
    {
        const string sql = "SELECT name FROM pragma_table_info(@table);";
        await using var cmd = new SqliteCommand(sql, connection);
        cmd.Parameters.AddWithValue("@table", tableName);
        // Each row describes one column of the table; column 0 of this query is that column's
        // name.
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // The comparison ignores case, as SQLite does for column names, so probing "toolname"
            // finds a column named ToolName. The loop stops at the first match.
            if (reader.GetString(0).Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
