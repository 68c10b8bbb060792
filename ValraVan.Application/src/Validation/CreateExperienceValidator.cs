/*
 * Validates a create-experience request with FluentValidation, declaring all of its rules once in
 * the constructor. Category, Title, Description, Problem and CreatedBy must be non-empty, and
 * every checked member has an upper length limit. Several text fields are also passed to
 * InputSanitization predicates. Optional members sit inside When blocks, so their rules run only
 * when a value is present. The nested Context block adds a private check that rejects team member
 * identifiers shaped like email addresses.
 */
using FluentValidation;
using ValraVan.Application.DTOs;
using System.Text.RegularExpressions;

namespace ValraVan.Application.Validation
{
    public class CreateExperienceValidator : AbstractValidator<CreateExperienceRequest>
    {
        // Compiled email pattern to prevent PII submission
        private static readonly Regex s_emailRegex = new Regex(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.Compiled);

        /// <summary>
        /// Each RuleFor chain runs its validators in order, and every failing step adds its own
        /// message. Under the default cascade, an empty Title therefore reports "Title is
        /// required", plus any message from BeSafeText.
        /// </summary>
        public CreateExperienceValidator()
        {
            // Required fields
            RuleFor(x => x.Category)
                .NotEmpty().WithMessage("Category is required")
                .MaximumLength(100).WithMessage("Category must not exceed 100 characters");

            RuleFor(x => x.Title)
                .NotEmpty().WithMessage("Title is required")
                .MaximumLength(200).WithMessage("Title must not exceed 200 characters")
                .Must(InputSanitization.BeSafeText)
                .WithMessage("Title contains unsafe characters");

            RuleFor(x => x.Description)
                .NotEmpty().WithMessage("Description is required")
                .MaximumLength(2000).WithMessage("Description must not exceed 2000 characters")
                .Must(InputSanitization.BeSafeText)
                .WithMessage("Description contains unsafe characters");

            RuleFor(x => x.Problem)
                .NotEmpty().WithMessage("Problem is required")
                .MaximumLength(2000).WithMessage("Problem must not exceed 2000 characters")
                .Must(InputSanitization.BeSafeText)
                .WithMessage("Problem contains unsafe characters");

            // Solution and Outcome have no NotEmpty, so they may be left empty. Unlike
            // ProjectContext, they are not inside a When, so BeSafeText is still called on
            // whatever value arrives.
            RuleFor(x => x.Solution)
                .MaximumLength(5000).WithMessage("Solution must not exceed 5000 characters")
                .Must(InputSanitization.BeSafeText)
                .WithMessage("Solution contains unsafe characters");

            RuleFor(x => x.Outcome)
                .MaximumLength(2000).WithMessage("Outcome must not exceed 2000 characters")
                .Must(InputSanitization.BeSafeText)
                .WithMessage("Outcome contains unsafe characters");

            // Optional fields with length limits
            When(x => !string.IsNullOrWhiteSpace(x.CodeExample), () =>
            {
                // This runs only when CodeExample has non-whitespace content, so a blank or null
                // example is accepted without reaching the secrets check.
                RuleFor(x => x.CodeExample)
                    .MaximumLength(10000).WithMessage("Code example must not exceed 10000 characters")
                    .Must(InputSanitization.NotContainCommonSecrets)
                    .WithMessage("Code example appears to contain secrets (API keys, passwords, tokens). Please redact sensitive values before submitting.");
            });

            When(x => !string.IsNullOrWhiteSpace(x.EventNarrative), () =>
            {
                RuleFor(x => x.EventNarrative)
                    .MaximumLength(2000).WithMessage("Event narrative must not exceed 2000 characters");
            });

            When(x => x.Tags != null, () =>
            {
                // Only the number of tags is limited here; individual tags get no length or
                // content rule. For example, 21 tags yields the single "Maximum 20 tags allowed"
                // failure.
                RuleFor(x => x.Tags)
                    .Must(tags => tags.Count <= 20)
                    .WithMessage("Maximum 20 tags allowed");
            });

            When(x => x.RelatedFiles != null, () =>
            {
                RuleFor(x => x.RelatedFiles)
                    .Must(files => files.Count <= 50)
                    .WithMessage("Maximum 50 related files allowed");
            });

            // Validate each related file path
            When(x => x.RelatedFiles != null && x.RelatedFiles.Count > 0, () =>
            {
                // This is independent of the count rule above. A list of 60 paths reports the
                // count error, and each of the 60 entries is still checked, with every failing
                // path reported on its own.
                RuleForEach(x => x.RelatedFiles)
                    .MaximumLength(500).WithMessage("File path must not exceed 500 characters")
                    .Must(InputSanitization.BeSafeFilePath)
                    .WithMessage("File path contains unsafe or sensitive path patterns");
            });

            When(x => x.RelatedTools != null, () =>
            {
                RuleFor(x => x.RelatedTools)
                    .Must(tools => tools.Count <= 20)
                    .WithMessage("Maximum 20 related tools allowed");
            });

            When(x => x.RelatedErrors != null, () =>
            {
                RuleFor(x => x.RelatedErrors)
                    .Must(errors => errors.Count <= 20)
                    .WithMessage("Maximum 20 related errors allowed");
            });

            // Context fields
            When(x => !string.IsNullOrWhiteSpace(x.ProjectContext), () =>
            {
                RuleFor(x => x.ProjectContext)
                    .MaximumLength(1000).WithMessage("Project context must not exceed 1000 characters")
                    .Must(InputSanitization.BeSafeText)
                    .WithMessage("Project context contains unsafe characters");
            });

            // CreatedBy is checked only for being present and at most 100 characters long, with no
            // sanitization predicate.
            RuleFor(x => x.CreatedBy)
                .NotEmpty().WithMessage("CreatedBy is required")
                .MaximumLength(100).WithMessage("CreatedBy must not exceed 100 characters");

            // Validate nested Context if provided
            When(x => x.Context != null, () =>
            {
                // The outer When guarantees that Context is non-null here; the ! only quiets the
                // nullable warning. Each team member goes through the email check, then the length
                // limit, so a 120-character email address fails both.
                RuleForEach(x => x.Context!.TeamMembers)
                    .Must(NotBeEmailAddress)
                    .WithMessage("Team members must use opaque identifiers, not email addresses")
                    .MaximumLength(100).WithMessage("Team member identifier must not exceed 100 characters");

                // Nested conditions combine: this rule runs only when Context is non-null and
                // OrganizationName has content, so reading x.Context cannot hit a null.
                When(x => !string.IsNullOrWhiteSpace(x.Context.OrganizationName), () =>
                {
                    RuleFor(x => x.Context.OrganizationName)
                        .MaximumLength(200).WithMessage("Organization name must not exceed 200 characters")
                        .Must(InputSanitization.BeSafeText)
                        .WithMessage("Organization name contains unsafe characters");
                });

                When(x => !string.IsNullOrWhiteSpace(x.Context.OrganizationId), () =>
                {
                    // OrganizationId and SubscriptionId get only length limits, and only when they
                    // hold non-whitespace text.
                    RuleFor(x => x.Context.OrganizationId)
                        .MaximumLength(100).WithMessage("Organization ID must not exceed 100 characters");
                });

                When(x => !string.IsNullOrWhiteSpace(x.Context.SubscriptionId), () =>
                {
                    RuleFor(x => x.Context.SubscriptionId)
                        .MaximumLength(100).WithMessage("Subscription ID must not exceed 100 characters");
                });
            });
        }

        private static bool NotBeEmailAddress(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true; // Empty strings are valid at item level

            return !s_emailRegex.IsMatch(value);
        }
    }
}
