/*
 * Record holding two string sets: task IDs and resource IDs.
 */
using System.Collections.Generic;

namespace BasicScheduling.Application.ViewModels;

internal sealed record RelatedWorkViewFilter(
    ISet<string> TaskIds,
    ISet<string> ResourceIds);
