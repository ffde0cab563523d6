/*
 * Records the EF Core model snapshot that migration tooling compares against when it adds a
 * migration. It holds only the UserChatMapping entity, keyed on a bigint user id, with nullable
 * timestamps that default to now(), a plain integer counter and the table name "UserChatMappings".
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace HoosheEmam.Migrations
{
    [DbContext(typeof(BotDbContext))]
    class BotDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 is PostgreSQL's identifier length limit, so longer generated names are shortened
            // to fit it.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity-by-default the convention for generated integer keys.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("UserChatMapping", b =>
                {
                    // The key column has no value generation, matching the caller-supplied user
                    // id.
                    b.Property<long>("TelegramUserId")
                        .HasColumnType("bigint");

                    b.Property<string>("ChatId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<DateTime?>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("now()");

                    b.Property<DateTime?>("LastInteraction")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("now()");

                    // The snapshot records no default value for this column.
                    b.Property<int>("MessageCount")
                        .HasColumnType("integer");

                    b.HasKey("TelegramUserId");

                    b.ToTable("UserChatMappings");
                });
#pragma warning restore 612, 618
        }
    }
}
