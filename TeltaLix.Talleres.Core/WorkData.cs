/*
 * Bundles work logs and work photos together as one record value.
 */
using System.Collections.Generic;

namespace TeltaLix.Talleres.Core;

public sealed record WorkData(List<WorkLog> Logs, List<WorkPhoto> Photos);
