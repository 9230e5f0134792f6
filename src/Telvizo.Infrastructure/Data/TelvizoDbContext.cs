/*
 * Maps each entity to its SQLite table and sets the rules EF Core builds the schema from.
 * ConfigureConventions applies one DateTime converter to the whole model before OnModelCreating
 * sets the per-entity tables, enum-to-text conversions, delete behaviour and case-insensitive name
 * columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Telvizo.Core.Models;

namespace Telvizo.Infrastructure.Data;

/// <summary>
/// The SQLite catalogue of conversations, messages, tags, models, presets and personas. The schema
/// EnsureCreated makes is the one DbMigrator later extends: enums are stored by name as TEXT and
/// times come back as UTC.
/// </summary>
public class TelvizoDbContext : DbContext
{
    public TelvizoDbContext(DbContextOptions<TelvizoDbContext> options) : base(options)
    {
    }

    public DbSet<Conversation> Conversations => Set<Conversation>();
    public DbSet<Message> Messages => Set<Message>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<ConversationTag> ConversationTags => Set<ConversationTag>();
    public DbSet<LocalModel> LocalModels => Set<LocalModel>();
    public DbSet<ModelPreset> ModelPresets => Set<ModelPreset>();
    public DbSet<Persona> Personas => Set<Persona>();

    /// <summary>
    /// A convention covers every DateTime property of every entity, so a new entity gets the UTC
    /// reading without any configuration of its own.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // SQLite keeps no DateTimeKind; every stored time was written as UTC.
        builder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Conversation>(e =>
        {
            e.ToTable("Conversations");
            e.Property(c => c.ConversationType).HasConversion<string>();
            // Deleting a conversation deletes its messages. WithOne() is empty because Message has
            // no navigation back to its conversation.
            e.HasMany(c => c.Messages).WithOne().HasForeignKey(m => m.ConversationId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a persona keeps the conversations that used it and sets their PersonaId to
            // null.
            e.HasOne(c => c.Persona).WithMany().HasForeignKey(c => c.PersonaId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Message>(e =>
        {
            e.ToTable("Messages");
            e.Property(m => m.Role).HasConversion<string>();
        });

        modelBuilder.Entity<Tag>(e =>
        {
            e.ToTable("Tags");
            // NOCASE folds only ASCII letters, so "Work" and "work" match in comparisons and sort
            // together, while accented letters stay case-sensitive.
            e.Property(t => t.Name).UseCollation("NOCASE");
        });

        modelBuilder.Entity<ConversationTag>(e =>
        {
            e.ToTable("ConversationTags");
            // The composite key allows one link per conversation and tag pair, so linking the same
            // tag twice violates the key.
            e.HasKey(ct => new { ct.ConversationId, ct.TagId });
            e.HasOne(ct => ct.Conversation).WithMany(c => c.ConversationTags).HasForeignKey(ct => ct.ConversationId).OnDelete(DeleteBehavior.Cascade);
            // Removing either a conversation or a tag removes its link rows, never the other side.
            e.HasOne(ct => ct.Tag).WithMany(t => t.ConversationTags).HasForeignKey(ct => ct.TagId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<LocalModel>(e =>
        {
            e.ToTable("LocalModels");
            e.Property(m => m.PromptFormat).HasConversion<string>();
            e.Property(m => m.ModelPurpose).HasConversion<string>();
            e.Property(m => m.EngineKind).HasConversion<string>();
            // Presets go with their model when the model is deleted.
            e.HasMany(m => m.Presets).WithOne().HasForeignKey(p => p.ModelId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ModelPreset>().ToTable("ModelPresets");

        modelBuilder.Entity<Persona>(e =>
        {
            e.ToTable("Personas");
            e.Property(p => p.Name).UseCollation("NOCASE");
        });
    }

    private sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        /// <summary>
        /// Writes pass the value through unchanged, and reads only stamp the kind, so a stored
        /// 10:00 comes back as 10:00 UTC with no shift.
        /// </summary>
        public UtcDateTimeConverter()
            : base(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        {
        }
    }
}
