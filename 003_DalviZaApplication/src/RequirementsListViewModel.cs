using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Application;

/// <summary>
/// 视图行:一条要求在列表页里需要的全部字段。
/// 列表页无需再去查关联表(evidence_count / open_task_count 已由聚合层返回)。
/// </summary>
public record RequirementRow(
    Guid Id,
    RefKind RefKind,
    string Ref,
    string Title,
    DomainPart Domain,
    Applicability Applicability,
    RequirementReadiness Readiness,
    string? OwnerName,           // null = 未指派
    bool OwnerUnassigned,
    string NextAction,
    int EvidenceCount,
    int OpenTaskCount,

    // ---- 展示用字段(直接进视图) ----
    string DisplayTitleText,     // 已拼好的显示标题
    string Area,                 // "Information Management" / "Ministerial Reporting"
    string KindLabel,            // 短标签
    string DomainLabel,          // "Privacy" / "Risk" / "Business" / "InfoSec"
    string AreaHueKey            // 供视图选样式用的 key
);

/// <summary>
/// 一条要求的详情(给详情页绑定)。
/// Display 为该要求的显示标题。
/// </summary>
public record RequirementDetail(
    Requirement Requirement,
    RequirementState? State,
    string? OwnerName,
    SourceDocument? SourceDocument,
    List<EvidenceLinkRow> Links,
    List<TaskItem> Tasks,
    List<DeadlineInfo> Deadlines,
    List<InterpretationIssue> RelatedIssues,
    DisplayTitle Display
);
