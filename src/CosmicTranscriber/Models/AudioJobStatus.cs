/*
 * Names the states an audio job can be in, including three non-success endings.
 */
namespace CosmicTranscriber.Models;

public enum AudioJobStatus { Ready, Preparing, Transcribing, Completed, Failed, Cancelled, Skipped }
