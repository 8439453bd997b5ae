/*
 * Workflow metadata: id, integer version, tenant, tags and description.
 */
using System.Collections.Generic;

namespace BriveRel;

public sealed record WorkflowMetadata(
    WorkflowId WorkflowId,
    int Version,
    TenantId TenantId,
    IReadOnlyList<string> Tags,
    string Description);
