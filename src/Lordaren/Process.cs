/*
 * Defines three layers for the process routes. Strong-id records wrap raw keys, DTO records carry
 * the raw ints and strings the API exchanges, and entity records use the strong ids. The Mapster
 * profile lets an adapter turn a DTO into its entity. Members are paired by name, and the
 * registered rules wrap each int or string in the matching id record.
 */
using Lordaren.InfraElevage.Process.DTOs;
using Lordaren.InfraElevage.Process.Entities;
using Lordaren.InfraElevage.Process.StrongIds;
using Mapster;
using Microsoft.Extensions.Logging;
using System;

namespace Lordaren.InfraElevage.Process.StrongIds
{
    public record JobScheduleId(int JsId);

    public record JobTypeId(string JtId);

    public record JobId(int JId);
}

namespace Lordaren.InfraElevage.Process.DTOs
{
    public record JobRequest(string JtId, int LogLevel, string? Options, bool MailIfSuccess, bool MailIfFailure);

    /// <summary>
    /// LogLevel here is the Microsoft.Extensions.Logging enum, whereas JobRequest sends the level
    /// as a plain int.
    /// </summary>
    public record JobScheduleResponse(int Id, string JobTypeId, string Cron, LogLevel LogLevel, string? Options,
        bool MailIfSuccess, bool MailIfFailure);

    public record JobTypeInfoResponse(string JobTypeId, bool IsJobPending, DateTimeOffset? LastCreatedJobDate);

    public record JobResponse(int Id, string JobTypeId, string Status, DateTimeOffset CreatedDate);
}

namespace Lordaren.InfraElevage.Process.Entities
{
    public record JobSchedule(JobScheduleId Id, JobTypeId JobTypeId, string Cron, LogLevel LogLevel, string? Options,
        bool MailIfSuccess, bool MailIfFailure);

    /// <summary>
    /// Only the two members whose names match are filled from JobTypeInfoResponse, and its
    /// JobTypeId is dropped.
    /// </summary>
    public record JobTypeInfo(bool IsJobPending, DateTimeOffset? LastCreatedJobDate);

    public record Job(JobId Id, JobTypeId JobTypeId);

    /// <summary>
    /// Maps the answers of the API to the entities, wrapping their ids in strong ids.
    /// </summary>
    public class ProcessMappingProfile : IRegister
    {
        public void Register(TypeAdapterConfig config)
        {
            // Rules are keyed on the type pair, so any int mapped into a JobScheduleId member is
            // wrapped: Id 5 becomes JobScheduleId(5).
            config.NewConfig<int, JobScheduleId>().MapWith(id => new JobScheduleId(id));
            config.NewConfig<string, JobTypeId>().MapWith(id => new JobTypeId(id));
            config.NewConfig<int, JobId>().MapWith(id => new JobId(id));
        }
    }
}
